// Stand-in for the sync server (see README): NexusServer.exe <port> <dataFolder> answers HiveSync
// messages posted to http://127.0.0.1:<port>/ (any path) from what the data folder holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using Nexus.Protocol;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs.Binary;

namespace Nexus.Server
{
	/// <summary>
	/// server.config: key=value lines, '#' starts a comment. Names the application's install file,
	/// its version and the folder it is zipped from, and the same for the client installer.
	/// </summary>
	public class ServerConfig
	{
		public string AppFile, AppVersion, AppSource, ClientFile, ClientVersion, ClientSource;

		public static ServerConfig Load(string strFile)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (string strLine in File.ReadAllLines(strFile))
			{
				int i = strLine.IndexOf('=');
				if (i > 0 && !strLine.TrimStart().StartsWith("#"))
					values[strLine.Substring(0, i).Trim()] = strLine.Substring(i + 1).Trim();
			}
			ServerConfig c = new ServerConfig();
			c.AppFile = Value(values, "AppFile", strFile);
			c.AppVersion = Value(values, "AppVersion", strFile);
			c.AppSource = Value(values, "AppSource", strFile);
			c.ClientFile = Value(values, "ClientFile", strFile);
			c.ClientVersion = Value(values, "ClientVersion", strFile);
			c.ClientSource = Value(values, "ClientSource", strFile);
			return c;
		}

		private static string Value(Dictionary<string, string> values, string strKey, string strFile)
		{
			string str;
			if (!values.TryGetValue(strKey, out str) || str.Length == 0)
				throw new InvalidDataException(strFile + " has no " + strKey);
			return str;
		}

		/// <summary>
		/// An APK here is a zip of its folder (a plain-text AndroidManifest.xml); a missing one is made.
		/// </summary>
		public void MakePackages(string strDataFolder)
		{
			MakePackage(strDataFolder, AppFile, AppSource);
			MakePackage(strDataFolder, ClientFile, ClientSource);
		}

		private static void MakePackage(string strDataFolder, string strFile, string strSource)
		{
			string strPath = Path.Combine(strDataFolder, strFile);
			if (!File.Exists(strPath))
			{
				ZipFile.CreateFromDirectory(Path.Combine(strDataFolder, strSource), strPath);
				Console.WriteLine("Made {0} from {1}", strPath, strSource);
			}
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			int iPort;
			if (args.Length != 2 || !int.TryParse(args[0], out iPort) || !Directory.Exists(args[1]))
			{
				Console.Error.WriteLine("usage: mono NexusServer.exe <port> <dataFolder>");
				return 2;
			}
			string strData = Path.GetFullPath(args[1]);
			ServerConfig config = ServerConfig.Load(Path.Combine(strData, "server.config"));
			config.MakePackages(strData);
			using (Store store = new Store(Path.Combine(strData, "server.db"), Path.Combine(strData, "schema.sql")))
			{
				Conversation conversation = new Conversation(strData, config, store);
				string strPrefix = "http://127.0.0.1:" + iPort + "/";
				HttpListener listener = new HttpListener();
				listener.Prefixes.Add(strPrefix);
				listener.Start();
				Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
				{
					e.Cancel = true;
					listener.Stop();
				};
				Console.WriteLine("NexusServer listening on " + strPrefix);

				// one request at a time: the sessions and the database need no locks
				while (listener.IsListening)
				{
					HttpListenerContext ctx;
					try
					{
						ctx = listener.GetContext();
					}
					catch (Exception)
					{
						break;
					}
					Serve(conversation, ctx);
				}
			}
			Console.WriteLine("NexusServer stopped");
			return 0;
		}

		private static void Serve(Conversation conversation, HttpListenerContext ctx)
		{
			HttpListenerRequest request = ctx.Request;
			HttpListenerResponse response = ctx.Response;
			try
			{
				if (request.HttpMethod != "POST")
				{
					Refuse(response, 405, "POST a HiveSync message");
					return;
				}
				int iCodePage;
				try
				{
					iCodePage = MessagePackager.GetCodePageFromContentType(request.ContentType ?? Constants.MIMETYPE_HIVESYNC_BIN);
				}
				catch (Exception ex)
				{
					Refuse(response, 415, ex.Message);
					return;
				}

				bool bGzip = string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase);
				byte[] abBody = ReadAll(request.InputStream);
				if (bGzip)
					abBody = ReadAll(new GZipStream(new MemoryStream(abBody), CompressionMode.Decompress));

				BinaryCodec codec = new BinaryCodec(iCodePage);
				Message msg;
				try
				{
					msg = (Message)codec.DecodeMessage(abBody);
				}
				catch (Exception ex)
				{
					Refuse(response, 400, "Not a HiveSync message: " + ex.Message.Split('\n')[0].Trim());
					return;
				}

				Message answer = conversation.Answer(msg, msg.Header.DeviceID);
				MemoryStream ms = new MemoryStream();
				codec.WriteMessageToStream(answer, ms);
				byte[] abAnswer = ms.ToArray();
				if (bGzip)
				{
					ms = new MemoryStream();
					using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
						gz.Write(abAnswer, 0, abAnswer.Length);
					abAnswer = ms.ToArray();
					response.AddHeader("Content-Encoding", "gzip");
				}
				response.StatusCode = 200;
				response.ContentType = Constants.MIMETYPE_HIVESYNC_BIN;
				response.AppendHeader("Set-Cookie", "NexusSession=" + answer.Header.SyncSessionID + "; Path=/");
				response.ContentLength64 = abAnswer.Length;
				response.OutputStream.Write(abAnswer, 0, abAnswer.Length);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Request failed: " + ex);
				try
				{
					response.StatusCode = 500;
				}
				catch (Exception) { }
			}
			finally
			{
				try
				{
					response.Close();
				}
				catch (Exception) { }
			}
		}

		private static void Refuse(HttpListenerResponse response, int iCode, string strWhy)
		{
			Console.WriteLine("HTTP {0}: {1}", iCode, strWhy);
			response.StatusCode = iCode;
			byte[] ab = System.Text.Encoding.UTF8.GetBytes(strWhy);
			response.ContentType = "text/plain";
			response.ContentLength64 = ab.Length;
			response.OutputStream.Write(ab, 0, ab.Length);
		}

		private static byte[] ReadAll(Stream stream)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}
	}
}
