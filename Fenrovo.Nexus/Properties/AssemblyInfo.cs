using System.Reflection;
using System.Runtime.InteropServices;

// About reads Company, Product and Copyright; Main.ValidateInstallation compares the client
// installer's version with AssemblyVersion.
[assembly: AssemblyTitle("FenrovoNexus")]
[assembly: AssemblyDescription("Keeps a mobile application and its database in step with a Nexus sync server")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Fenrovo")]
[assembly: AssemblyProduct("FenrovoNexus")]
[assembly: AssemblyCopyright("Copyright (c) Fenrovo")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
