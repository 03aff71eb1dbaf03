// Stand-in for the sync server (see README): the server's side of a HiveSync conversation. Each
// command of a request gets one answer, computed from the session, the request and the data folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Nexus.Core;
using Nexus.Core.Security;
using Nexus.Protocol;
using Nexus.Protocol.HiveSync;

namespace Nexus.Server
{
	public enum SessionMode { None, FirstSync, LaterSync, ExecFile, ExecTables, ClientUpdate }

	/// <summary>
	/// One client conversation, kept by its SessionID.
	/// </summary>
	public class Session
	{
		public readonly string ID;
		public SessionMode Mode = SessionMode.None;
		public string Command;
		public bool Done;
		/// <summary>What the client has done so far: Install, Refresh, SyncAll, SyncByValue, Exec.</summary>
		public readonly List<string> Steps = new List<string>();
		/// <summary>Change number of each row sent to the device, until its LUID arrives.</summary>
		public readonly Dictionary<string, long> Pending = new Dictionary<string, long>();

		public Session(string strID)
		{
			ID = strID;
		}
	}

	/// <summary>
	/// A command the server does not expect at this point of the conversation (answered 400).
	/// </summary>
	public class UnexpectedCommandException : Exception
	{
		public UnexpectedCommandException(string strMessage) : base(strMessage) { }
	}

	public class Conversation
	{
		public const string ServerVersion = "NexusServer 1.0";
		private const string DATASET = "__Nexus_DS";
		private const string TABLELIST = "__Nexus_Tables";
		private const string CMDLIST = "__Nexus_Commands";
		private const string FILETABLE = "__Nexus_FILE";
		private const string SENDDB = "SendDb";

		private readonly string m_strDataFolder;
		private readonly ServerConfig m_oConfig;
		private readonly Store m_oStore;
		private readonly Dictionary<string, Session> m_sessions = new Dictionary<string, Session>();

		public Conversation(string strDataFolder, ServerConfig config, Store store)
		{
			m_strDataFolder = strDataFolder;
			m_oConfig = config;
			m_oStore = store;
		}

		public Message Answer(Message request, string strDeviceID)
		{
			SyncHeader h = request.Header;
			string strID = string.IsNullOrEmpty(h.SyncSessionID) ? Guid.NewGuid().ToString() : h.SyncSessionID;
			Session s;
			if (!m_sessions.TryGetValue(strID, out s))
				m_sessions[strID] = s = new Session(strID);

			string strUser;
			bool bKnownUser = CheckUser(h.Cred, out strUser);
			string strDevice = string.IsNullOrEmpty(strDeviceID) ? "user:" + strUser : strDeviceID;

			ArrayList answers = new ArrayList();
			foreach (AbstractCommand c in request.Body.Commands)
			{
				AbstractCommand a;
				if (!bKnownUser)
					a = new StatusCommand(c.CmdID, StatusCode.INVALID_CREDENTIALS, "Unknown user or wrong password: " + strUser);
				else
				{
					try
					{
						a = Handle(s, h, strDevice, c);
					}
					catch (UnexpectedCommandException ex)
					{
						a = new StatusCommand(c.CmdID, StatusCode.BAD_REQUEST, ex.Message);
					}
					catch (Exception ex)
					{
						a = new StatusCommand(c.CmdID, StatusCode.COMMAND_FAILED, ex.Message);
					}
				}
				Console.WriteLine("[{0}] {1} {2} -> {3}", strID.Substring(0, Math.Min(8, strID.Length)), strUser, Describe(c, s), Describe(a, null));
				answers.Add(a);
			}

			SyncHeader header = new SyncHeader(new ProtocolVersion("3.1"), strID, h.MessageID, null, null,
				"/nexus/" + strID, 0, null, null, ServerVersion, null, null, null);
			return new Message(header, new SyncBody((AbstractCommand[])answers.ToArray(typeof(AbstractCommand)), s.Done));
		}

		/// <summary>
		/// The Cred must name a user of users.txt ("name:password" a line) with that password; the
		/// guest (the client without a user name) is not one.
		/// </summary>
		private bool CheckUser(Credential cred, out string strUser)
		{
			strUser = cred == null || cred.getUser() == null ? "" : cred.getUser().Name;
			if (cred == null || string.IsNullOrEmpty(strUser))
				return false;
			foreach (string strLine in File.ReadAllLines(Path.Combine(m_strDataFolder, "users.txt")))
			{
				int i = strLine.IndexOf(':');
				if (i <= 0 || strLine.StartsWith("#") || strLine.Substring(0, i) != strUser)
					continue;
				// the client's own scheme (basic or MD5) applied to the stored password must give what it sent
				return cred.getAuth().getData(new User(strUser, strLine.Substring(i + 1).TrimEnd('\r'))) == cred.getData();
			}
			return false;
		}

		private AbstractCommand Handle(Session s, SyncHeader h, string strDevice, AbstractCommand c)
		{
			switch (c.Name)
			{
				case AlertCommand.COMMAND_NAME:
					return Alert(s, h, (AlertCommand)c);
				case InstallCommand.COMMAND_NAME:
					return Install(s, (InstallCommand)c);
				case GetCommand.COMMAND_NAME:
					return Get(s, strDevice, (GetCommand)c);
				case SyncCommand.COMMAND_NAME:
					return Sync(s, strDevice, (SyncCommand)c);
				case ExecCommand.COMMAND_NAME:
					return Exec(s, (ExecCommand)c);
				case PutCommand.COMMAND_NAME:
					return Put(s, strDevice, (PutCommand)c);
			}
			throw new UnexpectedCommandException("A client does not send " + c.Name);
		}

		private StatusCommand Alert(Session s, SyncHeader h, AlertCommand c)
		{
			if (c.AlertCode != AlertCode.DB_READY_TO_SYNC && c.AlertCode != AlertCode.EXEC_READY_TO_SYNC)
				throw new UnexpectedCommandException("Alert code " + (int)c.AlertCode + " is not handled");

			// a new conversation: what the client asks for is read from its header
			if (s.Mode == SessionMode.None || s.Done || c.AlertCode == AlertCode.EXEC_READY_TO_SYNC)
			{
				string strApp = h.AppName ?? "";
				int iCmd = strApp.LastIndexOf('\\');
				s.Done = false;
				s.Steps.Clear();
				s.Pending.Clear();
				s.Command = null;
				if (c.AlertCode == AlertCode.EXEC_READY_TO_SYNC)
				{
					if (iCmd < 0 || iCmd == strApp.Length - 1)
						throw new UnexpectedCommandException("Alert 104 needs AppName ending in \\<command>");
					s.Command = strApp.Substring(iCmd + 1);
					s.Mode = s.Command == SENDDB ? SessionMode.ExecFile : SessionMode.ExecTables;
				}
				else if (strApp == "_CLI")
					s.Mode = SessionMode.ClientUpdate;
				else if (strApp == m_oConfig.AppFile && h.AppVer == m_oConfig.AppVersion)
					s.Mode = SessionMode.LaterSync;
				else
					s.Mode = SessionMode.FirstSync;
			}

			int iStatus;
			switch (s.Mode)
			{
				case SessionMode.FirstSync:
					iStatus = !s.Steps.Contains("Install") ? StatusCode.INSTALL_APPLICATION : !s.Steps.Contains("Refresh") ? StatusCode.SYNC_REQUIRED : StatusCode.SYNC_COMPLETE;
					break;
				case SessionMode.LaterSync:
					iStatus = !s.Steps.Contains("SyncAll") || !s.Steps.Contains("SyncByValue") ? StatusCode.SYNC_REQUIRED : StatusCode.SYNC_COMPLETE;
					break;
				case SessionMode.ExecFile:
					iStatus = !s.Steps.Contains("Exec") ? StatusCode.FSYNC_REQUIRED : StatusCode.SYNC_COMPLETE;
					break;
				case SessionMode.ExecTables:
					iStatus = !s.Steps.Contains("Exec") ? StatusCode.SYNC_REQUIRED : StatusCode.SYNC_COMPLETE;
					break;
				default:
					iStatus = !s.Steps.Contains("Install") ? StatusCode.INSTALL_APPLICATION : StatusCode.SYNC_COMPLETE;
					break;
			}
			s.Done = iStatus == StatusCode.SYNC_COMPLETE;
			return new StatusCommand(c.CmdID, iStatus, StatusCode.getStatusDescription((short)iStatus));
		}

		private ResultsCommand Install(Session s, InstallCommand c)
		{
			Expect(s, "Install", SessionMode.FirstSync, SessionMode.ClientUpdate);
			bool bApp = s.Mode == SessionMode.FirstSync;
			string strFile = bApp ? m_oConfig.AppFile : m_oConfig.ClientFile;
			ArrayList items = new ArrayList();
			if (bApp)
				items.Add(NamedItem("AppName", strFile));
			items.Add(NamedItem("AppVer", bApp ? m_oConfig.AppVersion : m_oConfig.ClientVersion));
			// the whole file in one Results
			using (FileTransferInfo fti = FileTransferInfo.CreateForDownload(Path.Combine(m_strDataFolder, strFile)))
				items.AddRange(fti.ToItemArray());
			s.Steps.Add("Install");
			return new ResultsCommand(c.CmdID, NamedMeta(strFile), items, false);
		}

		private ResultsCommand Get(Session s, string strDevice, GetCommand c)
		{
			Meta m = c.Meta;
			ArrayList items = new ArrayList();
			if (m.Name == DATASET)
			{
				Expect(s, "Get " + DATASET, SessionMode.FirstSync, SessionMode.ClientUpdate);
				bool bApp = s.Mode == SessionMode.FirstSync;
				if (m.Type == TABLELIST || m.Type == CMDLIST)
				{
					if (bApp && m.Type == TABLELIST)
						foreach (string strTable in m_oStore.Tables())
							items.Add(new Item(null, new Data(strTable)));
					return new ResultsCommand(c.CmdID, NamedMeta(m.Type), items, false);
				}
				if (!bApp || !m_oStore.IsTable(m.Type))
					throw new UnexpectedCommandException("No table " + m.Type);
				foreach (string[] col in m_oStore.Columns(m.Type))
				{
					Meta mc = NamedMeta(col[0]);
					mc.Type = col[1];
					items.Add(new Item(mc, null));
				}
				return new ResultsCommand(c.CmdID, NamedMeta(m.Type), items, false);
			}

			Expect(s, "Get " + m.Name, SessionMode.FirstSync, SessionMode.LaterSync);
			if (!m_oStore.IsTable(m.Name))
				throw new UnexpectedCommandException("No table " + m.Name);
			if (!s.Steps.Contains(s.Mode == SessionMode.FirstSync ? "Refresh" : "SyncByValue"))
				throw new UnexpectedCommandException("Get " + m.Name + " before the Sync that lists it");
			items = m_oStore.Rows(strDevice, m.Name, s.Mode == SessionMode.FirstSync, s.Pending);
			Meta mr = NamedMeta(m.Name);
			mr.Offset = 0;
			mr.Length = items.Count;
			return new ResultsCommand(c.CmdID, mr, items, false);
		}

		private ResultsCommand Sync(Session s, string strDevice, SyncCommand c)
		{
			Expect(s, "Sync", SessionMode.FirstSync, SessionMode.LaterSync);
			SyncType t = c.Meta == null ? 0 : c.Meta.SyncMode;
			if (s.Mode == SessionMode.FirstSync && t == SyncType.SYNC_BY_REFRESH_SYNC && s.Steps.Contains("Install"))
			{
				// the device's database was made anew by the install: it holds none of the rows
				m_oStore.Forget(strDevice);
				s.Steps.Add("Refresh");
			}
			else if (s.Mode == SessionMode.LaterSync && t == SyncType.SYNC_ALL)
				s.Steps.Add("SyncAll");
			else if (s.Mode == SessionMode.LaterSync && t == SyncType.SYNC_BY_VALUE && s.Steps.Contains("SyncAll"))
				s.Steps.Add("SyncByValue");
			else
				throw new UnexpectedCommandException("Sync mode " + t + " not expected in " + s.Mode + " after " + string.Join(",", s.Steps.ToArray()));
			return new ResultsCommand(c.CmdID, null, TableItems(), false);
		}

		private ResultsCommand Exec(Session s, ExecCommand c)
		{
			Expect(s, "Exec", SessionMode.ExecFile, SessionMode.ExecTables);
			if (c.Meta.Name != s.Command)
				throw new UnexpectedCommandException("Exec " + c.Meta.Name + " in a conversation for " + s.Command);
			ArrayList items = new ArrayList();
			if (s.Mode == SessionMode.ExecTables)
				items = TableItems();
			else if (c.Items != null)
			{
				// the files the client is to send: the Database parameter
				foreach (Item i in c.Items)
					if (i.Meta != null && i.Meta.Name == "Database" && i.Data != null)
						items.Add(new Item(NamedMeta("Database"), new Data(StringUtils.ASCIIArrayToString(65001, i.Data.Value))));
			}
			if (items.Count == 0 && s.Mode == SessionMode.ExecFile)
				throw new UnexpectedCommandException("Exec " + SENDDB + " without a Database item");
			s.Steps.Add("Exec");
			return new ResultsCommand(c.CmdID, NamedMeta(c.Meta.Name), items, false);
		}

		private StatusCommand Put(Session s, string strDevice, PutCommand c)
		{
			Meta m = c.Meta;
			if (m == null)
				throw new UnexpectedCommandException("Put without Meta");
			string strDone;
			if (m.Name == FILETABLE)
			{
				Expect(s, "Put " + FILETABLE, SessionMode.ExecFile);
				string strName = Path.GetFileName((m.Type ?? "").Replace('\\', '/'));
				if (strName.Length == 0 || !s.Steps.Contains("Exec"))
					throw new UnexpectedCommandException("Put " + FILETABLE + " needs the Exec first and a file name in Meta.Type");
				string strTarget = Path.Combine(m_strDataFolder, "uploads", strName);
				Directory.CreateDirectory(Path.GetDirectoryName(strTarget));
				FileTransferInfo fti = FileTransferInfo.CreateForUpload();
				fti.FromItemArray(c.Items);
				fti.Close();
				fti.MoveTo(strTarget);
				strDone = "stored " + strTarget + " (" + new FileInfo(strTarget).Length + " bytes)";
			}
			else
			{
				Expect(s, "Put " + m.Name, SessionMode.FirstSync, SessionMode.LaterSync, SessionMode.ExecTables);
				if (!m_oStore.IsTable(m.Name))
					throw new UnexpectedCommandException("No table " + m.Name);
				strDone = m_oStore.Put(strDevice, m.Name, c.Items, s.Pending);
			}
			return new StatusCommand(c.CmdID, StatusCode.ITEM_ADDED, strDone);
		}

		private static void Expect(Session s, string strWhat, params SessionMode[] modes)
		{
			if (Array.IndexOf(modes, s.Mode) < 0 || s.Done)
				throw new UnexpectedCommandException(strWhat + " not expected " + (s.Done ? "after the conversation ended" : "in " + s.Mode));
		}

		private ArrayList TableItems()
		{
			ArrayList items = new ArrayList();
			foreach (string strTable in m_oStore.Tables())
				items.Add(new Item(null, new Data(strTable)));
			return items;
		}

		private static Meta NamedMeta(string strName)
		{
			Meta m = new Meta();
			m.Name = strName;
			return m;
		}

		private static Item NamedItem(string strName, string strValue)
		{
			return new Item(NamedMeta(strName), new Data(strValue));
		}

		/// <summary>
		/// One line for the log: the command, its Meta, and how much it carries.
		/// </summary>
		private static string Describe(AbstractCommand c, Session s)
		{
			string str = c.Name;
			if (c is AlertCommand)
				str += " " + (int)((AlertCommand)c).AlertCode + (s != null ? " (" + s.Mode + (s.Command != null ? " " + s.Command : "") + ")" : "");
			if (c is StatusCommand)
				str += (" " + ((StatusCommand)c).Status + " " + ((StatusCommand)c).Description).TrimEnd();
			Meta m = c is ItemizedCommand ? ((ItemizedCommand)c).Meta : c is SyncCommand ? ((SyncCommand)c).Meta : null;
			if (m != null && m.Name != null)
				str += " " + m.Name + (m.Type != null ? "/" + m.Type : "");
			if (m != null && m.SyncMode != 0)
				str += " (" + m.SyncMode + ")";
			int nItems = c is ItemizedCommand && ((ItemizedCommand)c).Items != null ? ((ItemizedCommand)c).Items.Length : 0;
			if (c is ResultsCommand || nItems > 0)
				str += ", " + nItems + " items";
			return str;
		}
	}
}
