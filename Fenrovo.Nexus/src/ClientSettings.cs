/*
 * Loads the client configuration from an XML appSettings file in the user's documents folder into
 * one shared ClientBag, and writes it back. CurrentSettings loads the file on first access and
 * writes a default file first if none exists. Callers then change the bag's fields and call Save,
 * which trims the string fields and rewrites only keys already present in the file. ImportConfig
 * copies keys from the same-named file under FileHelper.RootDirectory into the bag and saves,
 * while ExportConfig writes the bag to that root directory instead. ForceReload drops the cached
 * bag so the next access rereads the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using Fenrovo.Nexus;
using System.Text;

namespace Fenrovo.Nexus
{
	public static class ClientSettings
	{
		/// <summary>
		/// Both the documents-folder file and the import/export file under FileHelper.RootDirectory
		/// use this name.
		/// </summary>
		private const string FileName = "Nexus.config";
		private const string ImportFileName = "Nexus.config";

		#region Private Fields

		/// <summary>
		/// Guards only the first load inside CurrentSettings; the other reads and writes of the bag
		/// take no lock.
		/// </summary>
		private static readonly object _lockObject = new object();

		private static ClientBag _currentSettings;

		#endregion

		#region Private Methods

		/// <summary>
		/// Finds the add element whose key attribute equals key anywhere in the document and
		/// converts its value attribute with Convert.ChangeType, so "True" with Boolean gives true
		/// and "10" with Int32 gives 10. When the key is missing and createNewNode is set, the
		/// ClientLocation element is deep-cloned as a template, given the new key and an empty
		/// value, and appended under appSettings; that entry must therefore exist. The added node
		/// lives only in this in-memory document.
		/// </summary>
		private static object GetValue (XmlDocument xmlDoc, string key,
				TypeCode typeCode, bool createNewNode)
		{
			XmlNode node = xmlDoc.SelectSingleNode (string.Format ("//add[@key = '{0}']", key));
			if (node == null)
				if (createNewNode) {
					node = xmlDoc.SelectSingleNode (
							string.Format ("//add[@key = '{0}']", "ClientLocation"))
							.CloneNode (true);
					node.Attributes ["key"].Value = key;
					node.Attributes ["value"].Value = string.Empty;

					xmlDoc.DocumentElement ["appSettings"].AppendChild (node);
			}

			return Convert.ChangeType (
					node.Attributes ["value"].Value, typeCode, null);
		}

		private static bool HasKey (XmlDocument xmlDoc, string key)
		{
			XmlNode node = xmlDoc.SelectSingleNode (
					string.Format ("//add[@key = '{0}']", key));
			return !(node == null);
		}

		/// <summary>
		/// Writes value.ToString() into the existing entry and does nothing when the key is absent,
		/// so a save never adds a missing key. Booleans are written as "True" or "False", which
		/// GetValue parses back.
		/// </summary>
		private static void SetValue (XmlDocument xmlDoc, string key, object value)
		{
			if (HasKey(xmlDoc, key))
				xmlDoc.SelectSingleNode (string.Format(
						"//add[@key = '{0}']", key)).Attributes ["value"].Value
						= value.ToString ();
		}

		/// <summary>
		/// First built-in app whose apk file name matches, ignoring case under the current culture;
		/// null when none does.
		/// </summary>
		private static MobileApp AppWithApk(string apk) {
			return CurrentSettings.MobileApps.FirstOrDefault (ma => string.Equals (ma.Apk,
					apk, StringComparison.CurrentCultureIgnoreCase));
		}

		#endregion

		#region Public Methods and Properties

		public static ClientBag CurrentSettings
		{
			get
			{
				// Double-checked initialization: the outer test skips the lock once loaded, and
				// the inner test stops a thread that waited on the lock from loading a second
				// time.
				if (_currentSettings == null)
					lock (_lockObject)
						if (_currentSettings == null)
							_currentSettings = Load ();
				return _currentSettings;
			}
		}

		/// <summary>
		/// Builds a fresh bag from the documents-folder file. Every key read here passes
		/// createNewNode, so an entry missing from the file is added in memory with an empty value
		/// before conversion.
		/// </summary>
		private static ClientBag Load ()
		{
			ClientBag settings = new ClientBag ();

			XmlDocument xmlDoc = new XmlDocument ();
			string filePath = Path.Combine (Environment.GetFolderPath (
					Environment.SpecialFolder.MyDocuments), FileName);
			// The default file lists every key Load reads, with Compression on, language en, 1
			// retry and interval 10, so later lookups and saves find their entries.
			if (!File.Exists(filePath))
				using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.UTF8)) {
					sw.WriteLine (
						@"<?xml version=""1.0"" encoding=""utf-8"" ?>
                        <configuration>
	                        <appSettings>
		                        <add key=""ClientLocation"" value="""" />
		                        <add key=""Username"" value="""" />
		                        <add key=""Password"" value="""" />
		                        <add key=""ServerLocation"" value="""" />
		                        <add key=""Compression"" value=""True"" />
		                        <add key=""ServerConnections"" value="""" />
                                <add key=""Language"" value=""en"" />
                                <add key=""MobileApp"" value="""" />
                                <add key=""NexusApk"" value=""Nexus.apk"" />
                                <add key=""NexusPackage"" value=""fenrovo.nexus"" />
                                <add key=""Retries"" value=""1"" />
                                <add key=""RetryInterval"" value=""10"" />
	                        </appSettings>
                        </configuration>");
				}
			xmlDoc.Load (filePath);

			settings.Username = (string)GetValue (xmlDoc, "Username", TypeCode.String, true);
			settings.Password = (string)GetValue (xmlDoc, "Password", TypeCode.String, true);
			settings.ServerLocation = (string)GetValue (xmlDoc,
					"ServerLocation", TypeCode.String, true);
			settings.ClientLocation = (string)GetValue (xmlDoc,
					"ClientLocation", TypeCode.String, true);
			settings.MobileApp = (string)GetValue (xmlDoc, "MobileApp",
					TypeCode.String, true);
			settings.LanguageCode = (string)GetValue (xmlDoc,
					"Language", TypeCode.String, true);
			settings.Compression = (bool)GetValue (xmlDoc, "Compression", TypeCode.Boolean, true);
			settings.NexusApk = (string)GetValue (xmlDoc, "NexusApk", TypeCode.String, true);
			settings.NexusPackage = (string)GetValue (xmlDoc,
					"NexusPackage", TypeCode.String, true);
			// The app list is fixed in code rather than read from the file; AppWithName and
			// AppWithApk search only these two entries.
			settings.MobileApps = new List<MobileApp> ();
			settings.MobileApps.Add (new MobileApp ("Hermes", "hermes.apk",
					"fenrovo.hermes", "Hermes"));
			settings.MobileApps.Add (new MobileApp ("RtM", "rtmdroid.apk",
					"fenrovo.rtm", "RTM-droid"));

			// Derives the connection string from the client folder with backslashes turned into
			// slashes, so C:\data gives Data Source=C:/data/Data.db. An empty ClientLocation also
			// clears MobileApp.
			if (settings.ClientLocation.Length > 0)
				settings.ConnectionString = string.Format("Data Source={0}",
						Path.Combine(settings.ClientLocation, "Data.db").Replace(
						"\\", "/"));
			else	{
				settings.ConnectionString = string.Empty;
				settings.MobileApp = string.Empty;
			}

			// Stored as name,location pairs separated by semicolons, so Main,srv1;Backup,srv2
			// yields two connections. Empty segments, such as one after a trailing semicolon, are
			// skipped; every other segment needs a comma, and only its first two comma-separated
			// parts are used.
			string connString = (string)GetValue (xmlDoc, "ServerConnections",
					TypeCode.String, true);
			settings.ServerConnections = new List<ServerConnection> ();
			if (!string.IsNullOrEmpty(connString))
				foreach (string conn in connString.Split(new char[] { ';' }))
					if (conn.Length > 0)
						settings.ServerConnections.Add(new ServerConnection(
								conn.Split(new char[] { ',' })[0],
								conn.Split(new char[] { ',' })[1]));

			// The presence of Retries decides both values: when it exists RetryInterval is read
			// too, otherwise the defaults 1 and 10 apply.
			if (HasKey(xmlDoc, "Retries"))
				settings.RetryParams = new RetryParams(
						(int) GetValue (xmlDoc, "Retries", TypeCode.Int32, true),
						(int) GetValue (xmlDoc, "RetryInterval", TypeCode.Int32, true));
			else
				settings.RetryParams = new RetryParams(1, 10);

			return settings;
		}

		/// <summary>
		/// Trims only space characters, not tabs or newlines, from both ends of each string setting
		/// before it is written; each of these fields must be non-null.
		/// </summary>
		private static void NormalizeSettings()
		{
			CurrentSettings.Username = CurrentSettings.Username.TrimStart(
					new char[] {' '}).TrimEnd(new char[] {' '});
			CurrentSettings.Password = CurrentSettings.Password.TrimStart(
					new char[] {' '}).TrimEnd(new char[] {' '});
			CurrentSettings.ServerLocation = CurrentSettings.ServerLocation.TrimStart(
					new char[] {' '}).TrimEnd(new char[] {' '});
			CurrentSettings.ClientLocation = CurrentSettings.ClientLocation.TrimStart(
					new char[] {' '}).TrimEnd(new char[] {' '});
			CurrentSettings.MobileApp = CurrentSettings.MobileApp.TrimStart(
					new char[] {' '}).TrimEnd(new char[] {' '});
			CurrentSettings.LanguageCode = CurrentSettings.LanguageCode.TrimStart (
					new char[] {' '}).TrimEnd(new char[] {' '});
			CurrentSettings.NexusApk = CurrentSettings.NexusApk.TrimStart(
					new char[] {' '}).TrimEnd(new char[] {' '});
			CurrentSettings.NexusPackage = CurrentSettings.NexusPackage.TrimStart(
					new char[] {' '}).TrimEnd(new char[] {' '});
		}

		/// <summary>
		/// Copies each key present in the import file into the shared bag, leaving settings with
		/// absent keys unchanged, then persists through Save to the documents folder rather than
		/// the import location. Unlike Load, the retry values apply only when both retry keys
		/// exist. Returns false with ex set to a FileNotFoundException when the file is missing, or
		/// to whatever loading, conversion or saving threw; earlier keys may already be applied by
		/// then.
		/// </summary>
		public static bool ImportConfig(out Exception ex)
		{
			ex = null;
			XmlDocument xmlDoc = new XmlDocument();
			string filePath = (Path.Combine(FileHelper.RootDirectory, FileName));
			if (!File.Exists(filePath)) {
				ex = new FileNotFoundException(filePath);
				return false;
			}
			try {
				xmlDoc.Load (filePath);

				if (HasKey(xmlDoc, "Username"))
					CurrentSettings.Username = (string)GetValue(
							xmlDoc, "Username", TypeCode.String, false);
				if (HasKey(xmlDoc, "Password"))
					CurrentSettings.Password = (string)GetValue(
							xmlDoc, "Password", TypeCode.String, false);
				if (HasKey(xmlDoc, "ServerLocation"))
					CurrentSettings.ServerLocation = (string)GetValue(
							xmlDoc, "ServerLocation", TypeCode.String, false);
				if (HasKey(xmlDoc, "ClientLocation"))
					CurrentSettings.ClientLocation = (string)GetValue(
							xmlDoc, "ClientLocation", TypeCode.String, false);
				if (HasKey(xmlDoc, "MobileApp"))
					CurrentSettings.MobileApp = (string)GetValue(
							xmlDoc, "MobileApp", TypeCode.String, false);
				if (HasKey(xmlDoc, "Language"))
					CurrentSettings.LanguageCode = (string)GetValue(
							xmlDoc, "Language", TypeCode.String, false);
				if (HasKey(xmlDoc, "Compression"))
					CurrentSettings.Compression = (bool)GetValue(
							xmlDoc, "Compression", TypeCode.Boolean, false);
				if (HasKey(xmlDoc, "NexusApk"))
					CurrentSettings.NexusApk = (string)GetValue(
							xmlDoc, "NexusApk", TypeCode.String, false);
				if (HasKey(xmlDoc, "NexusPackage"))
					CurrentSettings.NexusPackage = (string)GetValue(
							xmlDoc, "NexusPackage", TypeCode.String, false);
				// A present ServerConnections key replaces the whole list, so an empty value
				// clears all connections.
				if (HasKey(xmlDoc, "ServerConnections")) {
					string connString = (string)GetValue(
							xmlDoc, "ServerConnections", TypeCode.String, false);
					CurrentSettings.ServerConnections = new List<ServerConnection>();
					if (!string.IsNullOrEmpty(connString))
						foreach (string conn in connString.Split(new char[] { ';' }))
							if (conn.Length > 0)
								CurrentSettings.ServerConnections.Add(new ServerConnection(
										conn.Split(new char[] { ',' })[0],
										conn.Split(new char[] { ',' })[1]));
				}

				if (HasKey(xmlDoc, "Retries") && HasKey(xmlDoc, "RetryInterval"))
					CurrentSettings.RetryParams = new RetryParams(
							(int) GetValue(xmlDoc, "Retries", TypeCode.Int32, false),
							(int) GetValue(xmlDoc, "RetryInterval",	TypeCode.Int32, false));

				Save ();
				return true;
			}
			catch (Exception error) {
				ex = error;
				return false;
			}
		}

		/// <summary>
		/// Works like Save but uses the documents-folder file as its template and writes the result
		/// to FileHelper.RootDirectory, where ImportConfig reads, so the export carries whatever
		/// keys the local file has.
		/// </summary>
		public static void ExportConfig ()
		{
			XmlDocument xmlDoc = new XmlDocument();
			string filePath = Path.Combine(Environment.GetFolderPath(
					Environment.SpecialFolder.MyDocuments), FileName);
			xmlDoc.Load(filePath);

			NormalizeSettings();

			SetValue (xmlDoc, "Username", CurrentSettings.Username);
			SetValue (xmlDoc, "Password", CurrentSettings.Password);
			SetValue (xmlDoc, "ServerLocation", CurrentSettings.ServerLocation);
			SetValue (xmlDoc, "ClientLocation", CurrentSettings.ClientLocation);
			SetValue (xmlDoc, "Compression", CurrentSettings.Compression);
			SetValue (xmlDoc, "MobileApp", CurrentSettings.MobileApp);
			SetValue (xmlDoc, "Language", CurrentSettings.LanguageCode);
			SetValue (xmlDoc, "NexusApk", CurrentSettings.NexusApk);
			SetValue (xmlDoc, "NexusPackage", CurrentSettings.NexusPackage);
			StringBuilder connString = new StringBuilder ();
			foreach (ServerConnection conn in CurrentSettings.ServerConnections)
				connString.AppendFormat ("{0},{1};", conn.Name, conn.ServerLocation);
			// The loop leaves a trailing semicolon that the Substring drops, so a single
			// connection Main,srv1 is written as Main,srv1.
			SetValue (xmlDoc, "ServerConnections", connString.Length > 0 ?
					connString.ToString ().Substring (0, connString.Length - 1) : string.Empty);
			SetValue (xmlDoc, "Retries", CurrentSettings.RetryParams.Retries);
			SetValue (xmlDoc, "RetryInterval", CurrentSettings.RetryParams.RetryInterval);
			xmlDoc.Save(Path.Combine(FileHelper.RootDirectory, FileName));
		}

		/// <summary>
		/// Recomputes ConnectionString the way Load does, for use after ClientLocation changes;
		/// unlike Load it leaves MobileApp untouched.
		/// </summary>
		public static void UpdateConnectionString ()
		{
			CurrentSettings.ConnectionString = CurrentSettings.ClientLocation.Length > 0 ?
					string.Format("Data Source={0}", Path.Combine(
					CurrentSettings.ClientLocation, "Data.db").Replace("\\", "/")) :
					string.Empty;
		}

		/// <summary>
		/// Persists only ClientLocation, leaving every other stored value in the documents-folder
		/// file as it is.
		/// </summary>
		public static void UpdateClientLocation ()
		{
			if (CurrentSettings == null)
				return;

			XmlDocument xmlDoc = new XmlDocument();
			string filePath = Path.Combine(Environment.GetFolderPath(
					Environment.SpecialFolder.MyDocuments), FileName);
			xmlDoc.Load(filePath);

			SetValue (xmlDoc, "ClientLocation", CurrentSettings.ClientLocation);
			xmlDoc.Save(Path.Combine(Environment.GetFolderPath(
					Environment.SpecialFolder.MyDocuments), FileName));
		}

		/// <summary>
		/// Stores the app whose apk name matches, or clears the selection when the name is null or
		/// empty; a non-empty name without .apk changes nothing. An apk name must belong to one of
		/// the built-in apps, since AppName is read straight from the lookup result.
		/// </summary>
		public static void UpdateMobileApp (string applicationName)
		{
			if (CurrentSettings == null)
				return;

			XmlDocument xmlDoc = new XmlDocument();
			string filePath = Path.Combine(Environment.GetFolderPath(
					Environment.SpecialFolder.MyDocuments), FileName);
			xmlDoc.Load(filePath);

			if (!string.IsNullOrEmpty(applicationName)) {
				if (applicationName.Contains(".apk")) {
					CurrentSettings.MobileApp = AppWithApk (
							applicationName).AppName;
					SetValue (xmlDoc, "MobileApp",
							CurrentSettings.MobileApp);
					xmlDoc.Save(Path.Combine(Environment.GetFolderPath(
							Environment.SpecialFolder.MyDocuments), FileName));
					return;
				}
			}
			else {
				CurrentSettings.MobileApp = string.Empty;
				SetValue (xmlDoc, "MobileApp", CurrentSettings.MobileApp);
				xmlDoc.Save(Path.Combine(Environment.GetFolderPath(
						Environment.SpecialFolder.MyDocuments), FileName));
			}
		}

		/// <summary>
		/// Normalizes the shared bag and writes every setting into the documents-folder file, which
		/// must already exist because it is loaded before CurrentSettings is first touched here.
		/// </summary>
		public static void Save ()
		{
			XmlDocument xmlDoc = new XmlDocument();
			string filePath = Path.Combine(Environment.GetFolderPath(
					Environment.SpecialFolder.MyDocuments), FileName);
			xmlDoc.Load(filePath);

			NormalizeSettings();

			SetValue (xmlDoc, "Username", CurrentSettings.Username);
			SetValue (xmlDoc, "Password", CurrentSettings.Password);
			SetValue (xmlDoc, "ServerLocation", CurrentSettings.ServerLocation);
			SetValue (xmlDoc, "ClientLocation", CurrentSettings.ClientLocation);
			SetValue (xmlDoc, "Compression", CurrentSettings.Compression);
			SetValue (xmlDoc, "MobileApp", CurrentSettings.MobileApp);
			SetValue (xmlDoc, "Language", CurrentSettings.LanguageCode);
			SetValue (xmlDoc, "NexusApk", CurrentSettings.NexusApk);
			SetValue (xmlDoc, "NexusPackage", CurrentSettings.NexusPackage);
			StringBuilder connString = new StringBuilder ();
			foreach (ServerConnection conn in CurrentSettings.ServerConnections)
				connString.AppendFormat ("{0},{1};", conn.Name, conn.ServerLocation);
			SetValue (xmlDoc, "ServerConnections", connString.Length > 0 ?
					connString.ToString ().Substring (0, connString.Length - 1) : string.Empty);
			SetValue (xmlDoc, "Retries", CurrentSettings.RetryParams.Retries);
			SetValue (xmlDoc, "RetryInterval", CurrentSettings.RetryParams.RetryInterval);
			xmlDoc.Save (Path.Combine (Environment.GetFolderPath (
					Environment.SpecialFolder.MyDocuments), FileName));
		}

		/// <summary>
		/// Drops the cache without taking the lock; the next CurrentSettings read reloads from the
		/// file, so unsaved changes in the old bag are not seen by later readers.
		/// </summary>
		public static void ForceReload ()
		{
			_currentSettings = null;
		}

		/// <summary>
		/// Matches exact, case-sensitive name and location and returns the list position of the
		/// first match, which IndexOf finds as the same object since ServerConnection keeps
		/// reference equality; -1 when nothing matches.
		/// </summary>
		public static int IndexOfServerConnection (ServerConnection connection)
		{
			foreach (ServerConnection conn in CurrentSettings.ServerConnections.Where (
					c => c.Name == connection.Name && c.ServerLocation == connection.ServerLocation))
				return CurrentSettings.ServerConnections.IndexOf (conn);
			return -1;
		}

		/// <summary>
		/// Reverse lookup from a server location to its connection name, ignoring case; first match
		/// or an empty string.
		/// </summary>
		public static string NameOfConnection (string connection)
		{
			foreach (ServerConnection sc in CurrentSettings.ServerConnections.Where (
					c => string.Equals (c.ServerLocation, connection, StringComparison.CurrentCultureIgnoreCase)))
				return sc.Name;
			return string.Empty;
		}

		public static string ConnectionWithName (string name)
		{
			foreach (ServerConnection sc in CurrentSettings.ServerConnections.Where (
					c => string.Equals (c.Name, name, StringComparison.CurrentCultureIgnoreCase)))
				return sc.ServerLocation;
			return string.Empty;
		}

		/// <summary>
		/// Case-insensitive search of the built-in apps by display name; null when none matches.
		/// </summary>
		public static MobileApp AppWithName(string name) {
			return CurrentSettings.MobileApps.FirstOrDefault (ma => string.Equals (ma.AppName,
					name, StringComparison.CurrentCultureIgnoreCase));
		}

		#endregion
	}
}
