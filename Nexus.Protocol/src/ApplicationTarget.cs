using System;
namespace Nexus.Protocol
{
	/// <summary>
	/// Name and version of a target application.
	/// </summary>
	public class ApplicationTarget
	{
		//============================================================
		// <T>Variable contains the application name.</T>
		//============================================================
		private string _name;
		//============================================================
		// <T>Variable contains the application version.</T>
		//============================================================
		private string _version;

		//============================================================
		// <T>Initializes a new instance of the ApplicationTarget class.</T>
		//============================================================
		public ApplicationTarget(string name, string version)
		{
			// Neither value is checked, so a null name or version is stored and later returned
			// unchanged by the properties.
			_name = name;
			_version = version;
		}

		//============================================================
		/// Get the value of _name variable.
		//============================================================
		public string Name { get { return _name; } }
		//============================================================
		/// Get the value of _version variable.
		//============================================================
		public string Version { get { return _version; } }
	}
}
