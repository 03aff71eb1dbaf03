/*
 * Plain data holders for the client configuration: ClientBag carries every setting in public
 * fields, while ServerConnection, MobileApp and RetryParams are small records it lists or holds.
 * ServerConnection and MobileApp return their display name from ToString.
 */
using System.Collections.Generic;

namespace Fenrovo.Nexus
{
	public class ClientBag
	{
		public string ConnectionString;
		public string Username;
		public string Password;
		public string ServerLocation;
		public string ClientLocation;
		public bool Compression;
		public IList<ServerConnection> ServerConnections;
		public string LanguageCode;
		public string MobileApp;
		public string NexusApk;
		public string NexusPackage;
		public IList<MobileApp> MobileApps;
		public RetryParams RetryParams;
		public bool IsAppRunning;
	}

	public class ServerConnection
	{
		public string Name;
		public string ServerLocation;

		public ServerConnection (string name, string serverLocation)
		{
			Name = name;
			ServerLocation = serverLocation;
		}

		public override string ToString ()
		{
			return Name;
		}
	}

	public class MobileApp
	{
		public string AppName;
		public string Apk;
		public string Package;
		public string App;

		public MobileApp (string appName, string apk, string package, string app)
		{
			AppName = appName;
			Apk = apk;
			Package = package;
			App = app;
		}

		public override string ToString ()
		{
			return AppName;
		}
	}

	public class RetryParams
	{
		/// <summary>
		/// Both values are stored as given, with no range check; the settings loader falls back to
		/// 1 retry and an interval of 10 when the file has no Retries key.
		/// </summary>
		public int Retries;
		public int RetryInterval;

		public RetryParams (int retries, int interval)
		{
			Retries = retries;
			RetryInterval = interval;
		}
	}
}
