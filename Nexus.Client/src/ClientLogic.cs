/*
 * Drives a client's synchronization dialog with a server as a state machine over rounds of
 * protocol commands. Run keeps building a message from the pending outgoing list, seeding the list
 * with a ready-to-sync alert when it is empty. SendMessage exchanges that message with the server,
 * and SendCommands pairs each reply with the outgoing command of the same ID and passes the pair
 * to an Execute* handler. The handlers move m_currentState through INIT, INSTALL, UPDATE and SYNC
 * toward DONE and queue the Install, Get, Put, Sync or Exec commands for the next turn. Across
 * rounds the class shares the two command lists, the message and command counters, the session ID,
 * the start URL and cookie, and the structure flags echoed in every header; Serialize and
 * Deserialize save and restore that context as XML.
 */
using System;
using System.Collections.Specialized;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Nexus.Core;
using Nexus.Core.Security;
using Nexus.Protocol;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Codecs.Binary;
using Stream = System.IO.Stream;
using FileStream = System.IO.FileStream;
using File = System.IO.File;

namespace Nexus.Client
{
    /*
     *  The ClientLogic class is responsible with controlling the flow of dialogs with a Server.
     *  
     *  The client can be in on of these states
     *   
     *      INIT - initial state indicates that the client is starting the dialog.
     *      INSTALL
     *      UPDATE
     *      SYNC
     *      DONE - done seinding and receiving messages
     */
	public class ClientLogic
	{
		/// <summary>
		/// Reserved names placed in Meta.Name or Meta.Type of outgoing commands: FILETABLE marks
		/// file transfers, DATASET and CMDTABLE select structure and command-table requests, and
		/// TABLELIST and CMDLIST ask for the lists of tables and commands.
		/// </summary>
		public const string FILETABLE = "__Nexus_FILE";
		public const string DATASET = "__Nexus_DS";
		public const string CMDTABLE = "__Nexus_CMD";
		public const string TABLELIST = "__Nexus_Tables";
		public const string CMDLIST = "__Nexus_Commands";
		/// <summary>
		/// Static, so every instance shares it; it drives every byte-to-string conversion and the
		/// codec, and Deserialize overwrites it when a saved context carries a code page.
		/// </summary>
		static int _codePage = 65001;
		/// <summary>
		/// Protocol version written into every outgoing SyncHeader.
		/// </summary>
		static readonly ProtocolVersion CurrentVersion = new ProtocolVersion ("3.1");

        /// <summary>
        /// Recomputed from every server reply and true only when the reply header's Platform is
        /// exactly "SameStru". While false, a round that starts in UPDATE with an empty queue
        /// uninstalls the application first. The flag is also echoed back in the client's own
        /// Platform string.
        /// </summary>
        private bool _sameStructure;
	    /// <summary>
	    /// True when no local database exists yet but an application version is already known. Run
	    /// recomputes it on every call and passes it to Initialize; while it holds, an uninstall
	    /// keeps the application's name and version.
	    /// </summary>
	    private bool _sameApplication;
	    /// <summary>
	    /// While true, each table Get response removes the table before storing rows, and the
	    /// header carries a SyncAndRefresh marker; Run sets it to false at the start of every call.
	    /// </summary>
	    private bool _syncAndRefresh;
		private const string m_strContentType = Constants.MIMETYPE_HIVESYNC_BIN;
		/// <summary>
		/// Commands sent and still awaiting completion. SendCommands drops an entry once its reply
		/// arrives, unless either side reports more data, so a partial transfer is sent again on
		/// the next round.
		/// </summary>
		private readonly CommandList m_aCmdsOut;
		/// <summary>
		/// Replies of the current round; SendCommands empties it as it matches them.
		/// </summary>
		private readonly CommandList m_aCmdsIn;

		private const string PlatformString = "Android";
        /// <summary>
        /// Codec that encodes requests and decodes replies; SendMessage replaces it after every
        /// request.
        /// </summary>
        private MessagePackager packager;

        public INexusClientApplication m_oClientApp;

        /// <summary>
        /// Raised by SendMessage around each exchange; the arguments carry no packet data (null and
        /// 0).
        /// </summary>
        public delegate void PacketEvent(object sender, PacketEventArgs e);
        public event PacketEvent PacketReceived;
        public event PacketEvent PacketSent;

        /// <summary>
        /// True until the first message of a dialog is sent. While it is true, Run creates a fresh
        /// transport and the first alert can be EXEC_READY_TO_SYNC. It is set back to true when a
        /// dialog ends, when the server returns an error status, or when Run is given a new start
        /// URL.
        /// </summary>
        private bool m_bFirstMessage = true;
        private bool m_bUseCompression;
        private bool m_bUseEncryption;
        /// <summary>
        /// Session ID taken from the latest reply that carried one and sent in every later header.
        /// </summary>
        private String m_strSyncSessionID = "";
        /// <summary>
        /// Base URL of the dialog. An empty value forces a restart from INIT, and RedirectTo
        /// rewrites it.
        /// </summary>
        private String m_strStartURL = "";
        private String m_strUsername = "";
        private String m_strPassword = "";
        /// <summary>
        /// Passed by reference into each request so the transport can replace it. Any non-OK HTTP
        /// result clears it, and so does the end of a dialog.
        /// </summary>
        private String _cookie = "";
        /// <summary>
        /// Run loops until this becomes DONE; ExecuteAlertCommand makes most of the transitions.
        /// </summary>
        private ClientState m_currentState = ClientState.INIT;

        /// <summary>
        /// Created at the start of each dialog and replaced by RedirectTo.
        /// </summary>
        private Transport m_oTransport;

        /// <summary>
        /// Both counters are pre-incremented, so the first message and the first command each get
        /// ID 1. Replies are matched to outgoing commands by command ID.
        /// </summary>
        private short msgId = 0;
        private short cmdId = 0;

        /// <summary>
        /// Copied into each new HTTPTransport, so a change takes effect only when the next
        /// transport is built, on a dialog's first message or on a redirect.
        /// </summary>
        private int m_retriesNo = 1; 
        private int m_retryInterval = 10;

        /// <summary>
        /// Progress position, bumped for each table Get or Put and reset by every Sync reply.
        /// </summary>
        private int tableCount = 0;
        /// <summary>
        /// Name and parameters of the command being run through Exec; both are null during a plain
        /// Run.
        /// </summary>
        private NameValueCollection currentExecParams = null;
	    /// <summary>
	    /// File download still in progress, kept across rounds until the chunk without more data
	    /// arrives. Because there is one field, only one file download can be under way at a time.
	    /// </summary>
	    private FileTransferInfo fti;
        private string currentExecCmd = null;


		/// <summary>
		/// Creates both command lists and the binary packager; ApplicationShortcut starts as true.
		/// </summary>
		public ClientLogic(INexusClientApplication clientApp)
		{
			ApplicationShortcut = true;
			m_oClientApp = clientApp;

			m_aCmdsOut = new CommandList(false);
			m_aCmdsIn = new CommandList(true);
			Device.Discovery();
			InitPackager();
		}

        /// <summary>
        /// Write-only; every request reads the stored value.
        /// </summary>
        public Boolean UseCompression
        {
            set
            {
                m_bUseCompression = value;
            }
        }

		public static int CodePage
		{
			get { return _codePage; }
		}
        public String Username
        {
            get { return m_strUsername; }
            set { m_strUsername = value; }
        }
        public String Password
        {
            set { m_strPassword = value; }
        }

		/// <summary>
		/// Serialize and Deserialize both use this path, so a change to LocalStorageFolder between
		/// the two makes a saved context invisible.
		/// </summary>
		public string ContextFullFileName
		{
			get
			{
                return System.IO.Path.Combine (LocalStorageFolder != null?LocalStorageFolder: Environment.GetFolderPath( Environment.SpecialFolder.Personal ), @"Nexus.Context.xml");
			}
		}

		/// <summary>
		/// Written by ExecuteInstallCommand while UpdateClient is set. It always lives in the
		/// personal folder, whatever LocalStorageFolder says.
		/// </summary>
		public string InstallerConfigFullFileName
		{
			get
			{
				return System.IO.Path.Combine (Environment.GetFolderPath( Environment.SpecialFolder.Personal ), @"Nexus.Install.config");
			}
		}

        public string LocalStorageFolder { private get; set; }
        public bool ApplicationShortcut { private get; set; }

        /// <summary>
        /// While true, the header's application name becomes "_CLI" and install replies write an
        /// installer file and a config file instead of installing the application. The success
        /// message at the end of Run is also suppressed. An INIT reply asking for a client update
        /// sets it.
        /// </summary>
        public bool UpdateClient { get; set;  }

        /// <summary>
        /// Path of the file written by the last install reply received while UpdateClient was set.
        /// </summary>
        public string InstallerFullFileName { get; private set; }

        /// <summary>
        /// Builds a storage root that points at the app's external files location when external
        /// storage is mounted, keeping only as many path segments as the device storage path has.
        /// Example: device path "/mnt/sdcard" and files directory
        /// "/storage/sdcard1/Android/data/x/files" split into ["", "mnt", "sdcard"] and ["",
        /// "storage", "sdcard1", ...]. Each differing segment is replaced, which gives
        /// "/storage/sdcard1".
        /// </summary>
        public static string RootDirectory
        {
            get
            {
                string state = global::Android.OS.Environment.ExternalStorageState;

                string externalStorage = null;

                // The external files directory is queried only when media is mounted; otherwise
                // externalStorage stays null and the device path is returned.
                if (state == global::Android.OS.Environment.MediaMounted)
                {
                    var extFilesDir = (Java.IO.File)global::Android.App.Application.Context.GetExternalFilesDir(null);
                    externalStorage = extFilesDir.ToString();
                }

                string deviceExtStorage = global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;

                //if there is no external files folder we will use the device's storage root
                if (string.IsNullOrEmpty(externalStorage))
                {
                    return deviceExtStorage;
                }

                    
                //the folder name on sd card doesn't resemble the one from the root folder
                //we should compare the path's and keep the sd card path as way to reach it from the root folder
                string[] originalFolderPath = deviceExtStorage.Split(Java.IO.File.SeparatorChar);
                string[] sdCardPath = externalStorage.Split(Java.IO.File.SeparatorChar);

                string result = deviceExtStorage;

                // the sdcard isn't to far
                if (originalFolderPath.Length > 0 && sdCardPath.Length >= originalFolderPath.Length)
                {
                    //iterate the path
                    for (int i = 0; i < originalFolderPath.Length; i++)
                    {
                        //if the path are different, change the part of the path to the sdcard path
                        if (originalFolderPath[i] != sdCardPath[i])
                        {
                            //replace them with the new part
                            originalFolderPath[i] = sdCardPath[i];
                        }
                    }

                    // Rejoined with the platform separator; the leading empty segment restores the
                    // leading slash.
                    result = string.Join(Java.IO.File.Separator, originalFolderPath);
                   
                }

                return result;
            }
        }

        public int RetriesNumber
        {
            get { return m_retriesNo; }
            set { m_retriesNo = value; }
        }

        public int RetryInterval
        {
            get { return m_retryInterval; }
            set { m_retryInterval = value; }
        }

		/// <summary>
		/// Runs one dialog until the state is DONE or a round fails. Each turn queues a
		/// ready-to-sync alert if nothing is pending, then sends one round through SendCommands,
		/// whose handlers change the state and queue the next commands. A failure rolls back and
		/// stops the loop. The URL, cookie and pending commands are kept unless the state reached
		/// DONE, so a later Run with a matching URL continues the same dialog.
		/// </summary>
		public void Run(string strStartURL)
		{
			bool isSyncSuccessful=true;
		    try
		    {
                _sameApplication = !m_oClientApp.ExistsDatabase() && (m_oClientApp.ApplicationVersion.Length > 0);
                _syncAndRefresh = false;

		        // A URL that does not occur inside the stored URL, which may have been rewritten
		        // by a redirect, abandons an unfinished dialog. A URL that is a substring of the
		        // stored one keeps the dialog going.
		        if ((!m_bFirstMessage) && (m_strStartURL.IndexOf(strStartURL) == -1))
		        {
                    // must restart conversation from beggining
		            m_strStartURL = "";
		            m_bFirstMessage = true;
		            _cookie = "";
		        }

		        // An empty stored URL means a new dialog, so the state returns to INIT.
		        if (String.IsNullOrEmpty(m_strStartURL))
		        {
		            m_currentState = ClientState.INIT;
		            m_strStartURL = strStartURL;
		        }

		        // A new dialog always gets a new transport built with the current retry settings,
		        // and the application is initialized before the first alert is sent.
		        if (m_bFirstMessage)
		        {
		            m_oTransport = new HTTPTransport(m_oClientApp, m_strStartURL, m_retriesNo, m_retryInterval);
		            m_oClientApp.Initialize(_sameApplication);
		        }

		        while (m_currentState != ClientState.DONE)
		        {
		            try
		            {
		                // prepare a new message 
		                if (m_aCmdsOut.IsEmpty())
		                {
		                    // A round that starts in UPDATE with an empty queue, where the server
		                    // did not report the same structure, uninstalls the application first.
		                    // Unless _sameApplication holds, the name and version are also
		                    // cleared, so the next header carries empty values for them.
		                    if (m_currentState == ClientState.UPDATE && !_sameStructure)
		                    {
		                        m_oClientApp.Uninstall();
		                        if (!_sameApplication)
		                        {
		                            m_oClientApp.ApplicationName = "";
		                            m_oClientApp.ApplicationVersion = "";
		                        }
		                    }
		                    
		                    // Only the first message of an Exec dialog uses EXEC_READY_TO_SYNC.
		                    // Every later empty round, and every Run without Exec, sends
		                    // DB_READY_TO_SYNC.
		                    if (m_bFirstMessage && currentExecCmd != null)
		                            m_aCmdsOut.Add(new AlertCommand(++cmdId, AlertCode.EXEC_READY_TO_SYNC));
		                    else
		                        m_aCmdsOut.Add(new AlertCommand(++cmdId, AlertCode.DB_READY_TO_SYNC));
		                }
		                // Cleared before sending. If the send throws, the flag stays false, and
		                // the next Run keeps the existing transport as long as its URL still
		                // matches.
		                m_bFirstMessage = false;
		                SendCommands();
                  
		            }
		            catch (Exception e)
		            {
                        // Any failure in a round is reported, rolled back and ends the loop. Only
                        // out-of-memory and the two registration error codes also set DONE, which
                        // then resets the dialog context below. The registration codes are matched
                        // as the number in parentheses inside the exception message.
                        m_oClientApp.HandleError(e);
		                m_oClientApp.Rollback();
		                isSyncSuccessful = false;

		                if ( e is System.OutOfMemoryException 
                             || (e.Message.IndexOf( "(" + (int)NexusErrorCodes.ERR_ALREADY_REGISTERED + ")" ) != -1) 
                             || (e.Message.IndexOf( "(" + (int)NexusErrorCodes.ERR_REGISTER_SNID_EMPTY + ")" ) != -1))
                        {
                            m_currentState = ClientState.DONE;
		                }

		                break;
		            }
		        }

		        // After this reset, the next Run starts a new dialog from INIT.
		        if (m_currentState == ClientState.DONE)
		        {
                    // reset sync context
		            m_strStartURL = "";
		            m_bFirstMessage = true;
		            _cookie = "";
		        }

		        // Complete runs only when no round failed; a loop that ended through the error
		        // break skips it.
		        if (isSyncSuccessful)
		        {
		            m_oClientApp.Complete();
		            if (!UpdateClient)
		                m_oClientApp.InfoMessage ("Resources.ClientApplication_SyncSucceeded", null, true);
		        }
            }
            catch (Exception e)
            {
                m_oClientApp.HandleError(e);
                m_oClientApp.Rollback();
            }
		}

        /// <summary>
        /// Runs a dialog for a named server command. The name and parameters are visible to the
        /// alert and message code only while Run executes; Run handles its own exceptions, and the
        /// fields are cleared once it returns.
        /// </summary>
        public void Exec(string strStartURL, string strCommandName, NameValueCollection parameters)
        {
            currentExecCmd = strCommandName;
            currentExecParams = parameters;
            Run(strStartURL);
            currentExecCmd = null;
            currentExecParams = null;
        }

        /// <summary>
        /// Builds a fresh binary codec for the current code page. It is called at construction,
        /// after every request, and when a saved context changes the code page.
        /// </summary>
        private void InitPackager()
        {
            packager = new BinaryCodec(_codePage);
        }

        /// <summary>
        /// Sends one round and processes the reply in two passes. The first pass consumes Status
        /// replies with an OK code together with their outgoing commands, so no handler runs for
        /// those. The second pass pairs each remaining reply with the outgoing command of the same
        /// ID, removes finished pairs, and throws on server-error or unauthorized statuses. It then
        /// dispatches on the outgoing command's name to an Execute* handler. Handlers may queue new
        /// commands, and wildcard file sends call SendCommands again before this call returns.
        /// </summary>
        private void SendCommands()
        {
            Message msg = CreateClientMessage(m_aCmdsOut.ToArray());

            // For Exec dialogs the command name is appended to the header's application name after
            // a backslash, so the server receives it with every message of the dialog.
            if (currentExecCmd != null)
            {
                msg.Header.AppName += '\\';
                msg.Header.AppName += currentExecCmd;     
            }
            m_oClientApp.CalculateNetworkStrength();
            Message srvResp = SendMessage(msg);

            // A reply that carries a session ID also moves the dialog to its session URI, resolved
            // against the current start URL. Later messages go there through a new transport.
            if (srvResp.Header.SyncSessionID != null)
            {
                RedirectTo(srvResp.Header.SessionURI);
                m_strSyncSessionID = srvResp.Header.SyncSessionID;
            }
            // A missing Platform value resets the flag to false.
            _sameStructure = (srvResp.Header.Platform != null && srvResp.Header.Platform == "SameStru");

            // After its commands are copied into m_aCmdsIn, the reply itself is dropped.
            m_aCmdsIn.FromArray ( srvResp.Body.Commands );
            srvResp = null;
            AbstractCommand[] aIN = m_aCmdsIn.ToArray();

            foreach (AbstractCommand cmdIn in aIN)
            {
                if (cmdIn.Name.Equals("Status"))
                {
                    // The loop runs over a snapshot array, so deleting from the list during the
                    // loop does not disturb enumeration.
                    AbstractCommand cmdOut = m_aCmdsOut.LocateById(cmdIn.CmdID);
                    // An unmatched ID is logged and removed, and break ends this pass; Status
                    // replies not yet reached are still seen by the second pass.
                    if (cmdOut == null)
                    {
                        // received a command that we haven't sent
                        m_oClientApp.LogMessage("Command '" + cmdIn.Name + "' (ID: " + cmdIn.CmdID + ") in server response, but wasn't sent on request. Deleted!", true);
                        m_aCmdsIn.Delete(cmdIn);
                        break; // Covers some bugs
                    }


                    StatusCommand respStatus = (StatusCommand)cmdIn;
                    // A plain OK status completes the outgoing command here. Other statuses stay
                    // in the list for the second pass, where their handler runs.
                    if (respStatus.Status == (int)HttpStatusCodes.OK)
                    {
                        // Remove the command form the list, we got a status response
                        m_aCmdsOut.Delete(cmdOut);
                        m_aCmdsIn.Delete(cmdIn);
                    }
                }
            }

            // Takes a fresh snapshot, because the first pass removed entries.
            foreach (AbstractCommand cmdIn in m_aCmdsIn.ToArray())
            {
                AbstractCommand cmdOut = m_aCmdsOut.LocateById(cmdIn.CmdID);
                // An unmatched ID ends the whole second pass. Any replies not yet reached stay in
                // m_aCmdsIn and are reported by the check after the loop.
                if (cmdOut == null)
                {
                    // received a command that we haven't sent
                    m_oClientApp.LogMessage("Command '" + cmdIn.Name + "' (ID: " + cmdIn.CmdID + ") in server response, but wasn't sent on request. Deleted!", true);
                    m_aCmdsIn.Delete(cmdIn);
                    break; // Covers some bugs
                }

                // The reply is always consumed. The outgoing command is removed only when neither
                // it nor its reply is an ItemizedCommand with HasMoreData, so a partial Get or
                // Install stays queued.
                m_aCmdsIn.Delete (cmdIn);
                // remove the command form the list if it isn't marked as hasMoreData
                if (!cmdIn.GetType().IsSubclassOf(typeof(ItemizedCommand))
                    || !((ItemizedCommand)cmdIn).HasMoreData)
                {
                    if (!cmdOut.GetType().IsSubclassOf(typeof(ItemizedCommand))
                        || !((ItemizedCommand)cmdOut).HasMoreData)
                    {
                        m_aCmdsOut.Delete(cmdOut);
                    }
                }

                if (cmdIn.Name == "Status")
                {
                    StatusCommand respStatus = (StatusCommand)cmdIn;
                    // Statuses at or above INTERNAL_SERVER_ERROR, and UNAUTHORIZED, abort the
                    // dialog. Clearing the start URL and setting the first-message flag make the
                    // next Run start over, and the thrown message reaches HandleError in Run.
                    if ((respStatus.Status >= (int)HttpStatusCodes.INTERNAL_SERVER_ERROR) || respStatus.Status == (int) HttpStatusCodes.UNAUTHORIZED)
                    {
                        // Server error, stopping all conversations!
                        m_aCmdsIn.Delete(cmdIn);
                        m_strStartURL = "";
                        m_bFirstMessage = true;
                        if (respStatus.Status == (int) HttpStatusCodes.UNAUTHORIZED)
                        {
                            throw new Exception("Resources.InvalidUsername");
                        } else if (respStatus.Status == (int) HttpStatusCodes.USER_ALREADY_REGISTERED)
                        {
                            throw new Exception("Resources.StatusCode510Error");
                        }
                        else
                        {
                            throw new Exception("Resources.StatusCode{" + respStatus.Status + "\r\n" + respStatus.Description + "}");
                        }
                        
                    }
                    // Every other status is logged and then goes to the dispatch below.
                    m_oClientApp.LogMessage("Resources.StatusCode{" + respStatus.Status + "}");
                }

                // Each case casts the reply to the type its outgoing command expects. Names not
                // listed here are matched and removed without further action.
                switch (cmdOut.Name)
                {
                    case "Alert":
                        ExecuteAlertCommand((AlertCommand)cmdOut, (StatusCommand)cmdIn);
                        break;
                    case "Install":
                        ExecuteInstallCommand((InstallCommand)cmdOut, (ResultsCommand)cmdIn);
                        break;
                    case "Get":
                        ExecuteGetCommand((GetCommand)cmdOut, (ResultsCommand)cmdIn);
                        break;
                    case "Put":
                        ExecutePutCommand((PutCommand)cmdOut, (StatusCommand)cmdIn);
                        break;
                    case "Sync":
                        ExecuteSyncCommand((SyncCommand)cmdOut, (ResultsCommand)cmdIn);
                        break;
                    case "Exec":
                        ExecuteExecCommand((ExecCommand)cmdOut, (ResultsCommand)cmdIn);
                        break;
                }

            }
            // Leftover replies are only logged here; nothing else handles them in this round.
            if (!m_aCmdsIn.IsEmpty())
            {
                m_oClientApp.LogMessage("Not all incoming commands were processed in this step. Ignored!", true);
            }
        }

        /// <summary>
        /// Chooses the next step of the dialog from the current state and the status the server
        /// returned for a ready-to-sync alert. It queues the next command and advances
        /// m_currentState; a combination with no rule throws, which ends Run with a rollback. Alert
        /// codes other than the two ready-to-sync codes are ignored. One path through the rules:
        /// INIT with SEE_OTHER moves to SYNC and sends SYNC_ALL; SYNC with SEE_OTHER then sends
        /// SYNC_BY_VALUE; MULTIPLE_CHOICES finally records NextSync as LastSync and ends in DONE.
        /// </summary>
        private void ExecuteAlertCommand(AlertCommand c, StatusCommand s)
        {
            m_oClientApp.UpdateProgress ("", 100, 0);
            
            // An Exec dialog that receives FOUND ends at once and records NextSync as LastSync.
            if (c.AlertCode == AlertCode.EXEC_READY_TO_SYNC && (s.Status == (int)HttpStatusCodes.FOUND))
            {
                m_oClientApp.LastSync = m_oClientApp.NextSync;
                m_currentState = ClientState.DONE;
                return;
            }

            if (c.AlertCode == AlertCode.DB_READY_TO_SYNC || c.AlertCode == AlertCode.EXEC_READY_TO_SYNC)
            {
                // TEMPORARY_REDIRECT during SYNC moves to UPDATE, and the checks below then treat
                // the alert as one received in UPDATE.
                if (m_currentState == ClientState.SYNC && s.Status == (int)HttpStatusCodes.TEMPORARY_REDIRECT)
                {
                    m_currentState = ClientState.UPDATE;
                }

                // MOVED_PERMANENTLY in INIT, INSTALL, UPDATE or SYNC starts a reinstall. Unless
                // only the client is being updated, the application is installed and reinitialized
                // first. An Install command at offset 0 then asks for the first chunk of the
                // package named after the application.
                if (m_currentState == ClientState.UPDATE || m_currentState == ClientState.INIT || m_currentState == ClientState.INSTALL || m_currentState == ClientState.SYNC)
                {
                    //the client application is ready to recieve new data, therefore we must send a install command
                    if (s.Status == (int)HttpStatusCodes.MOVED_PERMANENTLY)
                    {
                        if (!UpdateClient)
                        {
                            m_oClientApp.Install(_sameStructure);
                            m_oClientApp.Initialize(_sameApplication);
                        }
                        m_currentState = ClientState.INSTALL;
                        Meta m = new Meta();
                        m.Name = m_oClientApp.ApplicationName;
                        m.Offset = 0;
                        m_aCmdsOut.Add(new InstallCommand(++cmdId, m));
                        return;
                    }
                }

                // In INIT, PERMANENT_REDIRECT and SWITCH_PROXY ask for a client update.
                // PERMANENT_REDIRECT sets UpdateClient, and the dialog ends when the info
                // message's callback runs.
                if (m_currentState == ClientState.INIT)
                {
                    //if we are on different platforms our db can not be used and recieve data
                    if (s.Status == (int)HttpStatusCodes.PERMANENT_REDIRECT || s.Status == (int)HttpStatusCodes.SWITCH_PROXY)
                    {
                        if (s.Status == (int)HttpStatusCodes.PERMANENT_REDIRECT)
                        {
                            UpdateClient = true;
                            m_oClientApp.InfoMessage("Resources.ClientApplication_UpdateWarning", () =>
                            {
                                m_oClientApp.LastSync = m_oClientApp.NextSync;
                                m_currentState = ClientState.DONE;
                            }, false);
                            return;
                        }

                        // SWITCH_PROXY lets the user choose. Accepting sets UpdateClient and ends
                        // the dialog. Declining rewrites the status and, inside the callback,
                        // applies the same rules that follow this block. The method returns right
                        // after asking, so these state changes happen only when a callback runs.
                        m_oClientApp.ConfirmMessage("Resources.ClientApplication_UpdateConfirm",
                            () =>
                            {
                                UpdateClient = true;
                                m_oClientApp.LastSync = m_oClientApp.NextSync;
                                m_currentState = ClientState.DONE;
                            }, () =>
                            {
                                // A declined update continues as if the server had answered
                                // SEE_OTHER, or NOT_MODIFIED for an Exec dialog. While the state
                                // is still INIT, both values lead to the INIT sync-or-exec branch
                                // below.
                                s.Status = currentExecCmd == null ? (int) HttpStatusCodes.SEE_OTHER : (int) HttpStatusCodes.NOT_MODIFIED;

                                if (m_currentState == ClientState.INIT && s.Status == (int) HttpStatusCodes.FOUND)
                                {
                                    //send a sync command
                                    m_currentState = ClientState.UPDATE;
                                    Meta m = new Meta();
                                    m.SyncMode = SyncType.SYNC_ALL;
                                    m.Last = m_oClientApp.LastSync;
                                    m.Next = m_oClientApp.NextSync;
                                    m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                                    return;
                                }

                                if (m_currentState == ClientState.INIT)
                                {
                                    if (s.Status == (int) HttpStatusCodes.SEE_OTHER
                                        || s.Status == (int) HttpStatusCodes.USE_PROXY
                                        || s.Status == (int) HttpStatusCodes.NOT_MODIFIED)
                                    {
                                        m_oClientApp.Initialize(_sameApplication);

                                        Meta m = new Meta {Last = m_oClientApp.LastSync, Next = m_oClientApp.NextSync, SyncMode = SyncType.SYNC_ALL};
                                        if (s.Status == (int) HttpStatusCodes.USE_PROXY)
                                        {
                                            m_currentState = ClientState.INIT;
                                            m.SyncMode |= SyncType.FILE_TRANSFER;
                                        }
                                        else
                                            m_currentState = ClientState.SYNC;
                                        if (currentExecCmd == null)
                                        {
                                            m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                                            return;
                                        }
                                        m.Name = currentExecCmd;
                                        // Same conversion as in the matching branch after this
                                        // callback: each parameter becomes one Item.
                                        ArrayList items = new ArrayList(currentExecParams.Keys.Count + 1);
                                        foreach (string key in currentExecParams.Keys)
                                        {
                                            Meta tmp = new Meta {Name = key};
                                            Data d = new Data(currentExecParams[key]);
                                            items.Add(new Item(tmp, d));
                                        }
                                        m_aCmdsOut.Add(new ExecCommand(++cmdId, m, items));
                                        return;
                                    }
                                }

                                //send a sync command
                                if (m_currentState == ClientState.INIT && s.Status == (int) HttpStatusCodes.TEMPORARY_REDIRECT)
                                {
                                    m_currentState = ClientState.SYNC;
                                    Meta m = new Meta();
                                    m.SyncMode = SyncType.SYNC_BY_REFRESH;
                                    m.Last = m_oClientApp.LastSync;
                                    m.Next = m_oClientApp.NextSync;
                                    m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                                    return;
                                }

                                if (m_currentState == ClientState.INSTALL)
                                {
                                    if (s.Status == (int) HttpStatusCodes.SEE_OTHER || s.Status == (int) HttpStatusCodes.USE_PROXY)
                                    {
                                        Meta m = new Meta {SyncMode = SyncType.SYNC_BY_REFRESH_SYNC};
                                        if (s.Status == (int) HttpStatusCodes.USE_PROXY)
                                        {
                                            m.SyncMode |= SyncType.FILE_TRANSFER;
                                        }
                                        m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                                        return;
                                    }
                                }

                                if (m_currentState == ClientState.SYNC)
                                {
                                    if (s.Status == (int) HttpStatusCodes.SEE_OTHER || s.Status == (int) HttpStatusCodes.USE_PROXY)
                                    {
                                        Meta m = new Meta
                                                     {
                                                         Last = m_oClientApp.LastSync,
                                                         Next = m_oClientApp.NextSync,
                                                         SyncMode = SyncType.SYNC_BY_VALUE
                                                     };
                                        if (s.Status == (int) HttpStatusCodes.USE_PROXY)
                                        {
                                            m.SyncMode |= SyncType.FILE_TRANSFER;
                                        }
                                        m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                                        return;
                                    }
                                }

                                //we can close the connection and end the hole process
                                if (s.Status == (int) HttpStatusCodes.MULTIPLE_CHOICES)
                                {
                                    m_oClientApp.LastSync = m_oClientApp.NextSync;
                                    m_currentState = ClientState.DONE;
                                    return;
                                }

                                throw new
                                    Exception("Invalid status " + s.Status + " in state " +
                                              m_currentState);
                            }
                            );
                        return;
                    }
                }

                //send a sync command
                if ( m_currentState == ClientState.INIT && s.Status == (int)HttpStatusCodes.FOUND)
                {
                    m_currentState = ClientState.UPDATE;
                    Meta m = new Meta();
                    m.SyncMode = SyncType.SYNC_ALL;
                    m.Last = m_oClientApp.LastSync;
                    m.Next = m_oClientApp.NextSync;
                    m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                    return;
                }

                // SEE_OTHER, USE_PROXY or NOT_MODIFIED in INIT reinitializes the application and
                // requests SYNC_ALL. USE_PROXY adds FILE_TRANSFER and keeps the state at INIT, so
                // the next alert reply is judged as INIT again; the other two statuses move to
                // SYNC.
                if (m_currentState == ClientState.INIT)
                {
                    if (s.Status == (int) HttpStatusCodes.SEE_OTHER
                        || s.Status == (int) HttpStatusCodes.USE_PROXY
                        || s.Status == (int) HttpStatusCodes.NOT_MODIFIED)
                    {
                        m_oClientApp.Initialize(_sameApplication);

                        Meta m = new Meta {Last = m_oClientApp.LastSync, Next = m_oClientApp.NextSync, SyncMode = SyncType.SYNC_ALL};
                        if (s.Status == (int) HttpStatusCodes.USE_PROXY)
                        {
                            m_currentState = ClientState.INIT;
                            m.SyncMode |= SyncType.FILE_TRANSFER;
                        }
                        else
                            m_currentState = ClientState.SYNC;
                        // A plain Run sends a Sync. An Exec dialog sends an ExecCommand instead,
                        // named after the command and carrying its parameters.
                        if (currentExecCmd == null)
                        {
                            m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                            return;
                        }
                        m.Name = currentExecCmd;
                        // Each key and value pair becomes one Item, with the key as its Meta name
                        // and the value as its Data.
                        ArrayList items = new ArrayList(currentExecParams.Keys.Count + 1);
                        foreach (string key in currentExecParams.Keys)
                        {
                            Meta tmp = new Meta {Name = key};
                            Data d = new Data(currentExecParams[key]);
                            items.Add(new Item(tmp, d));
                        }
                        m_aCmdsOut.Add(new ExecCommand(++cmdId, m, items));
                        return;
                    }
                }

                //send a sync command
                if (m_currentState == ClientState.INIT && s.Status == (int)HttpStatusCodes.TEMPORARY_REDIRECT)
                {
                    m_currentState = ClientState.SYNC;
                    Meta m = new Meta();
                    m.SyncMode = SyncType.SYNC_BY_REFRESH;
                    m.Last = m_oClientApp.LastSync;
                    m.Next = m_oClientApp.NextSync;
                    m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                    return;
                }

                // In INSTALL, SEE_OTHER or USE_PROXY requests SYNC_BY_REFRESH_SYNC with no Last or
                // Next bounds, adding FILE_TRANSFER for USE_PROXY. The state stays INSTALL.
                if (m_currentState == ClientState.INSTALL)
                {
                    if (s.Status == (int)HttpStatusCodes.SEE_OTHER || s.Status == (int)HttpStatusCodes.USE_PROXY)
                    {
                        Meta m = new Meta();
                        m.SyncMode = SyncType.SYNC_BY_REFRESH_SYNC;
                        if (s.Status == (int)HttpStatusCodes.USE_PROXY)
                        {
                            m.SyncMode |= SyncType.FILE_TRANSFER;
                        }
                        m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                        return;
                    }
                }

                // In SYNC the same two statuses request SYNC_BY_VALUE bounded by LastSync and
                // NextSync, again adding FILE_TRANSFER for USE_PROXY.
                if (m_currentState == ClientState.SYNC)
                {
                    if (s.Status == (int)HttpStatusCodes.SEE_OTHER || s.Status == (int)HttpStatusCodes.USE_PROXY)
                    {
                        Meta m = new Meta();
                        m.Last = m_oClientApp.LastSync;
                        m.Next = m_oClientApp.NextSync;
                        m.SyncMode = SyncType.SYNC_BY_VALUE;
                        if (s.Status == (int)HttpStatusCodes.USE_PROXY)
                        {
                            m.SyncMode |= SyncType.FILE_TRANSFER;
                        }
                        m_aCmdsOut.Add(new SyncCommand(++cmdId, m));
                        return;
                    }
                }

                //we can close the connection and end the hole process
                if (s.Status == (int)HttpStatusCodes.MULTIPLE_CHOICES)
                {
                    m_oClientApp.LastSync = m_oClientApp.NextSync;
                    m_currentState = ClientState.DONE;
                    return;
                }

                // Any other combination, such as NOT_MODIFIED while in SYNC, is rejected.
                throw new Exception("Invalid status " + s.Status + " in state " + m_currentState);
            }
        }

        /// <summary>
        /// Stores one chunk of the install package. The target path is ApplicationFolder joined
        /// with the reply's Meta.Name, and it must resolve inside that folder. Items named AppName
        /// and AppVer set the application name and version (or, while updating the client, the
        /// version goes into the installer config). Items named Data append bytes to the file. If
        /// the server has more data, the Install command is replaced by one with an advanced
        /// offset; after the last chunk, Gets for the table list and the command list are queued.
        /// </summary>
        private void ExecuteInstallCommand(InstallCommand c, ResultsCommand r)
        {
            // Backslashes in the server-supplied name become slashes before the containment check.
            String fullFileName = string.Format("{0}/{1}", m_oClientApp.ApplicationFolder, r.Meta.Name);
            fullFileName = fullFileName.Replace('\\', '/');
            if (!IsInsideFolder(m_oClientApp.ApplicationFolder, fullFileName))
                throw new Exception("Invalid install file name " + r.Meta.Name);

            FileStream fs = null;
            if (UpdateClient)
            {
                InstallerFullFileName = fullFileName;
            }
            foreach (Item i in r.Items)
            {
                if (i.Meta.Name.Equals("AppName"))
                {
                    if (!UpdateClient)
                        m_oClientApp.ApplicationName = StringUtils.ASCIIArrayToString(_codePage, i.Data.Value);
                }
                if (i.Meta.Name.Equals("AppVer"))
                {
                    if (UpdateClient)
                    {
                        //we should save the data to a different location
                        using (XmlTextWriter writer = new XmlTextWriter(InstallerConfigFullFileName, Encoding.UTF8))
                        {
                            writer.Formatting = Formatting.Indented;

                            writer.WriteStartDocument();
                            writer.WriteStartElement("configuration");
                            writer.WriteElementString("name", r.Meta.Name);
                            writer.WriteElementString("version", StringUtils.ASCIIArrayToString(_codePage, i.Data.Value))
                                ;
                        }
                    }
                    else
                    {
                        m_oClientApp.ApplicationVersion = StringUtils.ASCIIArrayToString(_codePage, i.Data.Value);
                    }
                }
                if (i.Meta.Name.Equals("Data"))
                {
                    // The file is opened once per reply. With a nonzero offset, the chunk is
                    // appended to what earlier replies wrote; otherwise the file is created or
                    // truncated. The directory is created first.
                    if (fs == null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(fullFileName));
                        fs = c.Meta.Offset > 0 ? new FileStream(fullFileName, FileMode.Append) : new FileInfo(fullFileName).Create();
                    }
                    
                    fs.Write(i.Data.Value, 0 , i.Data.Value.Length);
                }
                
            }
            
            if (fs != null)
            {
                fs.Close();
                fs = null;
            }

            if (!r.HasMoreData)
            {
                Meta m = new Meta();
                m.Name = DATASET;
                m.Type = TABLELIST;
                m.Offset = 0;
                m_aCmdsOut.Add(new GetCommand(++cmdId, m, null));

                m = new Meta();
                m.Name = DATASET;
                m.Type = CMDLIST;
                m.Offset = 0;
                m_aCmdsOut.Add(new GetCommand(++cmdId, m, null));

                return;
            }


            Meta mt = new Meta();
            mt.Name = m_oClientApp.ApplicationName;
            // The offset counts items, not bytes. A command at offset 0 whose reply held 3 items
            // is followed by one at offset 3, and that reply's Data is appended to the file.
            mt.Offset = c.Meta.Offset + r.Items.Length;
            // SendCommands kept the old command because the reply had more data, so it is removed
            // here before its replacement is queued.
            m_aCmdsOut.Delete(c);
            m_aCmdsOut.Add(new InstallCommand(++cmdId, mt));
            return;
        }

        /// <summary>
        /// Handles one Get reply. A file transfer is assembled across replies in fti and moved to
        /// ApplicationFolder/Meta.Type after the last chunk. Otherwise the request's Meta.Name
        /// selects the action: a DATASET list queues one Get per named table, a DATASET structure
        /// reply creates that table's structure, CMDTABLE only refreshes the view, and any other
        /// name is a table whose rows go through PutData. A reply with more data advances the same
        /// command's offset, so the next round sends it again.
        /// </summary>
        private void ExecuteGetCommand(GetCommand c, ResultsCommand r)
        {
            if ((c.Meta.SyncMode & SyncType.FILE_TRANSFER) == SyncType.FILE_TRANSFER)
            {
                // The requested relative name must resolve inside the application folder before
                // any data is written.
                if (!IsInsideFolder(m_oClientApp.ApplicationFolder, System.IO.Path.Combine(m_oClientApp.ApplicationFolder, c.Meta.Type)))
                    throw new Exception("Invalid file name " + c.Meta.Type);
                // Created by the first chunk and reused by later chunks of the same file.
                if (fti == null)
                    fti = FileTransferInfo.CreateForUpload();
                fti.FromItemArray(r.Items);

                if (!r.HasMoreData)
                {
                    fti.Close();
                    fti.MoveTo(System.IO.Path.Combine(m_oClientApp.ApplicationFolder, c.Meta.Type));
                    fti = null;
                }
            }
            else
            {
                switch (c.Meta.Name)
                {
                    case DATASET:
                        {
                            switch (r.Meta.Name)
                            {
                                // Each listed table is created locally and gets a DATASET Get with
                                // the table as Type. The reply to that Get goes to the default
                                // case when its Meta.Name is neither list name.
                                case TABLELIST:
                                    foreach (Item i in r.Items)
                                    {
                                        string specTable = StringUtils.ASCIIArrayToString(_codePage, i.Data.Value);
                                        m_oClientApp.CreateTable(specTable);
                                        Meta m = new Meta();
                                        m.Name = DATASET;
                                        m.Type = specTable;
                                        m.Offset = 0;
                                        m_aCmdsOut.Add(new GetCommand(++cmdId, m, null));
                                    }
                                    break;
                                // Command tables are created the same way but fetched with
                                // CMDTABLE, whose reply only refreshes the view.
                                case CMDLIST:
                                    foreach (Item i in r.Items)
                                    {

                                        string specTable = StringUtils.ASCIIArrayToString(_codePage, i.Data.Value);
                                        m_oClientApp.CreateTable(specTable);
                                        Meta m = new Meta();
                                        m.Name = CMDTABLE;
                                        m.Type = specTable;
                                        m.Offset = 0;
                                        m_aCmdsOut.Add(new GetCommand(++cmdId, m, null));
                                    }
                                    break;
                                default:
                                    m_oClientApp.CreateTableStructure(r.Meta.Name, r.Items);
                                    break;
                            }
                        }
                        m_oClientApp.UpdateView();
                        break;
                    case CMDTABLE:
                        m_oClientApp.UpdateView();
                        break;
                    default:
                        // Progress uses the application's table count as the total and tableCount
                        // as the position.
                        m_oClientApp.UpdateProgress("GET " + c.Meta.Name, m_oClientApp.TableCount, tableCount);
                        ++tableCount;
                        if (_syncAndRefresh)
                            m_oClientApp.RemoveTable(c.Meta.Name);
                        m_oClientApp.UpdateItemProgress ( c.Meta.Name, r.Meta.Length, r.Meta.Offset );

                        // PutData stores the rows and returns commands to send back. If it returns
                        // any, they go to the server as a one-way Put for the same table.
                        ArrayList aCmdsPut = m_oClientApp.PutData(c.Meta.Name, r.Items);
                        m_oClientApp.LogMessage("Processed " + r.Items.Length);

                        if (aCmdsPut.Count > 0)
                        {
                            Meta m = new Meta();
                            m.Name = c.Meta.Name;
                            m.SyncMode = SyncType.SYNC_ONE_WAY;
                            m.Offset = 0;
                            m_aCmdsOut.Add(new PutCommand(++cmdId, m, aCmdsPut, false));
                        }
                        break;
                }

            }

            //if we have HasMoreData increment the offset
            if (r.HasMoreData)
            {
                // Example: offset 0 with 100 items returned becomes 100. The command is still
                // queued, because SendCommands does not remove a command whose reply has more
                // data.
                c.Meta.Offset += r.Items.Length;
            }
        }

        /// <summary>
        /// Runs only for statuses that passed SendCommands' checks without being plain OK, because
        /// OK replies are consumed earlier. A file Put deletes the local transfer file named in
        /// Meta.Type. A table Put advances progress and commits the table, except in UPDATE.
        /// </summary>
        private void ExecutePutCommand(PutCommand c, StatusCommand s)
        {
            if ((c.Meta.SyncMode & SyncType.FILE_TRANSFER) == SyncType.FILE_TRANSFER)
            {
                m_oClientApp.LogMessage("File successfully uploaded: " + c.Meta.Type);
                FileTransferInfo.Delete(c.Meta.Type);
            }
            else
            {
                m_oClientApp.UpdateProgress("PUT " + c.Meta.Name, m_oClientApp.TableCount, tableCount);
                ++tableCount;
                if (m_currentState != ClientState.UPDATE)
                    m_oClientApp.CommitTable(c.Meta.Name);
            }
        }

        /// <summary>
        /// Turns the server's list of table or file names into follow-up commands according to the
        /// Sync mode. SYNC_ALL and SYNC_BY_REFRESH send local data upward as Puts; SYNC_BY_VALUE
        /// and SYNC_BY_REFRESH_SYNC request server data as Gets. The two groups are tested
        /// independently, so a mode with flags from both does both. With FILE_TRANSFER the names
        /// are file paths rather than tables.
        /// </summary>
        private void ExecuteSyncCommand(SyncCommand c, ResultsCommand r)
        {
            // Progress numbering starts over for each Sync reply.
            tableCount = 0;
            Meta m = null;
            foreach (Item i in r.Items)
            {
                string tableName = StringUtils.ASCIIArrayToString(_codePage, i.Data.Value);


                if (IsSyncMode(c.Meta.SyncMode, SyncType.SYNC_ALL) || IsSyncMode(c.Meta.SyncMode, SyncType.SYNC_BY_REFRESH))
                {
                    ArrayList aCmdsPut = new ArrayList();
                    if (!IsSyncMode(c.Meta.SyncMode, SyncType.FILE_TRANSFER))
                    {
                        m_oClientApp.LogMessage("Sync From Client: Putting items for: " + tableName);
                        m = new Meta();
                        m.Name = tableName;
                        m.SyncMode = c.Meta.SyncMode;

                        // The second argument is true only when the mode equals SYNC_ALL exactly;
                        // SYNC_ALL combined with any other flag passes false.
                        aCmdsPut = m_oClientApp.GetData(tableName, c.Meta.SyncMode == SyncType.SYNC_ALL);

                        // A table with nothing to send produces no Put.
                        if (aCmdsPut.Count > 0)
                        {
                            m.Offset = 0;
                            m_aCmdsOut.Add(new PutCommand(++cmdId, m, aCmdsPut, false));
                        }
                    }
                    else
                    {
                        // A name containing '*' is a directory plus a file pattern. Each matching
                        // file is read whole into items and sent at once by a nested SendCommands
                        // call, so its reply is handled before the next file is read.
                        if (tableName.IndexOf('*') != -1)
                        {
                            //get the file path
                            string filePath = Path.GetDirectoryName(tableName);

                            //backslash generates errors on non Windows systems
                            //so we should replace it with slash
                            filePath=filePath.Replace('\\','/');

                            //verify if we can use the directory
                            if (Directory.Exists(filePath))
                            {
                                //iterate all the files in the folder
                                foreach (string file in Directory.GetFiles(filePath,Path.GetFileName(tableName)))
                                {
                                    m_oClientApp.LogMessage("EXEC: Putting files for: " + file);

                                    // This local variable shadows the fti field used for
                                    // downloads.
                                    FileTransferInfo fti;

                                    // A file that cannot be opened or read is logged and skipped,
                                    // and the sync continues.
                                    try
                                    {
                                        fti = FileTransferInfo.CreateForDownload(file);
                                        aCmdsPut = fti.ToItemArray();
                                        fti.Close();
                                    }
                                    catch (Exception)
                                    {
                                        m_oClientApp.LogMessage("Unable to open " + file + " skipping");
                                        continue;
                                    }

                                    m = new Meta
                                            {
                                                Name = FILETABLE,
                                                SyncMode = c.Meta.SyncMode,
                                                Type = file
                                            };
                                    if (aCmdsPut.Count > 0)
                                    {
                                        m.Offset = 0;
                                        m_aCmdsOut.Add(new PutCommand(++cmdId, m, aCmdsPut, false));
                                        SendCommands();
                                    }
                                }
                            }
                        }
                        else
                        {

                            // A single file is read whole, and its Put is queued for the next
                            // round rather than sent immediately.
                            tableName = tableName.Replace('\\','/');
                            m_oClientApp.LogMessage("Sync From client: Putting files for: " + tableName);


                            FileTransferInfo fti;

                            try
                            {
                                fti = FileTransferInfo.CreateForDownload(tableName);
                                aCmdsPut = fti.ToItemArray();
                                fti.Close();
                            }
                            catch (Exception)
                            {
                                m_oClientApp.LogMessage("Unable to open " + tableName + " skipping");
                                continue;
                            }

                            m = new Meta
                            {
                                Name = FILETABLE,
                                SyncMode = c.Meta.SyncMode,
                                Type = tableName
                            };
                            
                            if (aCmdsPut.Count > 0)
                            {
                                m.Offset = 0;
                                m_aCmdsOut.Add(new PutCommand(++cmdId, m, aCmdsPut, false));
                            }
                        }
                    }

                }
                // Each name gets one Get at offset 0. For file transfers the path moves to
                // Meta.Type and Meta.Name becomes FILETABLE, and the copied mode keeps
                // FILE_TRANSFER so ExecuteGetCommand takes its file branch.
                if (IsSyncMode(c.Meta.SyncMode, SyncType.SYNC_BY_VALUE) || IsSyncMode(c.Meta.SyncMode, SyncType.SYNC_BY_REFRESH_SYNC))
                {
                    m = new Meta();
                    if (!IsSyncMode(c.Meta.SyncMode, SyncType.FILE_TRANSFER))
                        m.Name = tableName;
                    else
                    {
                        m.Name = FILETABLE;
                        m.Type = tableName;
                    }
                    m_oClientApp.LogMessage("Sync From Server: Getting items for: " + tableName);
                    m.SyncMode = c.Meta.SyncMode;
                    m.Offset = 0;
                    m_aCmdsOut.Add(new GetCommand(++cmdId, m, null));
                }
            }
        }

        /// <summary>
        /// Uploads what the server's Exec reply names. Without FILE_TRANSFER, each name is a table
        /// whose data is sent as a Put. With FILE_TRANSFER, a pattern uploads every matching file
        /// immediately through nested rounds. A single name is read from the Backup folder under
        /// RootDirectory, using only its file name, and its Put is queued.
        /// </summary>
        private void ExecuteExecCommand(ExecCommand c, ResultsCommand r)
        {
            Meta m = null;
            foreach (Item i in r.Items)
            {
                string tableName = StringUtils.ASCIIArrayToString(_codePage, i.Data.Value);

                if (!IsSyncMode(c.Meta.SyncMode, SyncType.FILE_TRANSFER))
                {
                    m_oClientApp.LogMessage("EXEC: Putting items for: " + tableName);
                    m = new Meta();
                    m.Name = tableName;
                    m.SyncMode = c.Meta.SyncMode;

                    // Unlike a Sync, the second argument here is always true, whatever the mode.
                    ArrayList aCmdsPut = m_oClientApp.GetData(tableName, true);

                    if (aCmdsPut.Count > 0)
                    {
                        m.Offset = 0;
                        m_aCmdsOut.Add(new PutCommand(++cmdId, m, aCmdsPut, false));
                    }
                }
                else
                {
                    if (tableName.IndexOf('*') != -1)
                    {
                        //get the file path
                        string filePath = Path.GetDirectoryName(tableName);

                        //backslash generates errors on non Windows systems
                        //so we should replace it with slash
                        filePath=filePath.Replace('\\','/');

                        //verify if we can use the directory
                        if (Directory.Exists(filePath))
                        {
                            //iterate all the files in the folder
                            foreach (string file in Directory.GetFiles(filePath,Path.GetFileName(tableName)))
                            {
                                m_oClientApp.LogMessage("EXEC: Putting files for: " + file);

                                ArrayList aCmdsPut;
                                FileTransferInfo fti;

                                try
                                {
                                    fti = FileTransferInfo.CreateForDownload(file);
                                    aCmdsPut = fti.ToItemArray();
                                    fti.Close();
                                }
                                catch (Exception)
                                {
                                    m_oClientApp.LogMessage("Unable to open " + file + " skipping");
                                    continue;
                                }

                                m = new Meta();
                                m.Name = FILETABLE;
                                m.SyncMode = c.Meta.SyncMode;
                                m.Type = file;

                                if (aCmdsPut.Count > 0)
                                {
                                    m.Offset = 0;
                                    m_aCmdsOut.Add(new PutCommand(++cmdId, m, aCmdsPut, false));
                                    SendCommands();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Example: a server name of "sub/data.db" becomes RootDirectory +
                        // "/Backup/data.db", so any directory part the server sent is discarded.
                        tableName=Path.Combine(RootDirectory,"Backup",Path.GetFileName(tableName)).Replace('\\','/');

                        m_oClientApp.LogMessage("EXEC: Putting files for: " + tableName);

                        ArrayList aCmdsPut;
                        FileTransferInfo fti;

                        try
                        {
                            fti = FileTransferInfo.CreateForDownload(tableName);
                            aCmdsPut = fti.ToItemArray();
                            fti.Close();
                        }
                        catch (Exception)
                        {
                            m_oClientApp.LogMessage("Unable to open " + tableName + " skipping");
                            continue;
                        }

                        m = new Meta();
                        m.Name = FILETABLE;
                        m.SyncMode = c.Meta.SyncMode;
                        m.Type = tableName;

                        if (aCmdsPut.Count > 0)
                        {
                            m.Offset = 0;
                            m_aCmdsOut.Add(new PutCommand(++cmdId, m, aCmdsPut, false));
                        }
                    }
                }

            }
        }

        /// <summary>
        /// True when every bit of f is also set in t. Example: t = SYNC_BY_VALUE | FILE_TRANSFER
        /// with f = FILE_TRANSFER gives true, because the AND keeps exactly f's bits.
        /// </summary>
        private static bool IsSyncMode(SyncType t, SyncType f)
        {
            return (t & f) == f;
        }

        /// <summary>
        /// Resolves both paths, which collapses "." and ".." segments, and checks that the target
        /// begins with the folder plus a trailing slash. Example: folder "/app" and path
        /// "/app/../etc/x" resolve to "/app/" and "/etc/x", giving false. The trailing slash also
        /// keeps "/app2/x" from matching. The comparison is ordinal, so case must match.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string basePath = Path.GetFullPath(string.Format("{0}/", folder).Replace('\\', '/'));
            if (!basePath.EndsWith("/"))
                basePath += "/";
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the next outgoing message around the given commands. With no username the guest
        /// credential is used; otherwise basic authentication carries the stored user and password.
        /// The header holds the session ID, the next message ID, the application name (or "_CLI"
        /// while updating the client) and version, and a platform string such as
        /// "Android\SameStru\SameApp" listing the flags that are set. The body is marked final when
        /// the state is DONE.
        /// </summary>
        private Message CreateClientMessage(AbstractCommand[] theCommands)
        {
            Credential c = null;
            if (String.IsNullOrEmpty(m_strUsername))
                c = Credential.getGuestCredential(new BasicAuthentication(_codePage));
            else
                c = new Credential(new BasicAuthentication(_codePage), new User(m_strUsername, m_strPassword));
            // Incremented before use, so IDs start at 1 and run on across rounds; a restored
            // context can set the counter back to a saved value.
            msgId++;
            return new Message(new SyncHeader(CurrentVersion, m_strSyncSessionID, msgId,
                                              UpdateClient ? "_CLI" : m_oClientApp.ApplicationName,
                                              m_oClientApp.ApplicationVersion,
                                              null, // http protocol alias
                                              2048000, //2MB
                                              c,
                                              PlatformString
                                              + (_sameStructure?"\\SameStru":string.Empty)
                                              + (_sameApplication?"\\SameApp":string.Empty)
                                              + (_syncAndRefresh?"\\SyncAndRefresh":string.Empty),
                                              Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                                              Device.ID,
                                              Device.Model,
											  Device.SerialNumber),
                               new SyncBody(theCommands, (m_currentState == ClientState.DONE)));
        }

        /// <summary>
        /// Sends one message through the transport and returns the decoded reply. PacketSent fires
        /// before every request, but PacketReceived fires only after a successful one. Any HTTP
        /// result other than OK clears the cookie and throws, with a separate message for a code of
        /// 0.
        /// </summary>
        private Message SendMessage(Message msg)
        {
            if (PacketSent != null)
            {
                PacketSent(this, new PacketEventArgs(null, 0));
            }
            int responseCode;

            // The cookie is passed by reference so the transport can replace it with the value
            // from the reply.
            Message response = m_oTransport.DoRequest(packager, msg, m_strContentType,m_bUseCompression, m_bUseEncryption,m_strUsername, ref _cookie, out responseCode);

            //there is something odd with the packager
            //it seems that either one or both sides computes incorrectly something
            //because th CRC it not valid after changing the number of tables
            //as a fix for now
            InitPackager();

            if (responseCode != (int)HttpStatusCodes.OK)
            {
                _cookie = string.Empty;
                if (responseCode == 0)
                    throw new Exception("Resources.HttpCode0");
                else
                    throw new Exception("Resources.HttpCode{" + responseCode + "}");
            }
            if (PacketReceived != null)
            {
                PacketReceived(this, new PacketEventArgs(null, 0));
            }
            return response;
        }

        /// <summary>
        /// Resolves SessionURI against the current start URL: a relative path replaces only the
        /// path part, and an absolute URI replaces everything. The transport is then rebuilt for
        /// the new address with the current retry settings.
        /// </summary>
        private void RedirectTo(string SessionURI)
        {
            Uri context = new Uri(m_strStartURL);
            Uri redirect = new Uri(context, SessionURI);
            m_strStartURL = redirect.ToString();
            m_oTransport = new HTTPTransport(m_oClientApp, m_strStartURL, m_retriesNo, m_retryInterval);
        }

        /// <summary>
        /// Writes the dialog context to ContextFullFileName: the code page, both counters, the
        /// state, session ID, start URL, cookie and same-structure flag. After those, each pending
        /// outgoing and incoming command is written as a Base64 element named after the command.
        /// Deserialize reads the same layout back.
        /// </summary>
        private void Serialize()
        {
            string fileName=ContextFullFileName;
            
            m_oClientApp.InfoMessage("Serialize", null, false);
            using (XmlTextWriter writer = new XmlTextWriter(fileName, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                                
                writer.WriteStartElement("Context");
                writer.WriteElementString("CodePage", _codePage.ToString());
                writer.WriteElementString("CmdID", this.cmdId.ToString());
                writer.WriteElementString("MsgID", this.msgId.ToString());
                writer.WriteElementString("CurrentState", this.m_currentState.ToString());
                writer.WriteElementString("SyncSessionID", this.m_strSyncSessionID);
                writer.WriteElementString("StartURL", this.m_strStartURL);
                writer.WriteElementString("Cookie", (this._cookie));
                writer.WriteElementString("SameStructure", this._sameStructure.ToString());

                DOMOperationBase dom = new DOMOperationImpl(_codePage);
                writer.WriteStartElement("CmdsOut");
                // One buffer is reused for every command. SetLength(0) after each one keeps every
                // element to that command's bytes only.
                MemoryStream ms = new MemoryStream();
                foreach (AbstractCommand cmd in this.m_aCmdsOut)
                {
                    writer.WriteStartElement(cmd.Name);
                    cmd.ToStream(dom, ms);
                    byte[] buff = ms.ToArray();
                    writer.WriteBase64(buff, 0, buff.Length);
                    buff = null;
                    ms.SetLength(0);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                
                writer.WriteStartElement("CmdsIn");
                foreach (AbstractCommand cmd in this.m_aCmdsIn)
                {
                    writer.WriteStartElement(cmd.Name);
                    cmd.ToStream(dom, ms);
                    byte[] buff = ms.ToArray();
                    writer.WriteBase64(buff, 0, buff.Length);
                    buff = null;
                    ms.SetLength(0);
                    writer.WriteEndElement();
                }

                ms.Close();
                ms.Dispose();
                ms = null;
                dom = null;
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Restores a context saved by Serialize, but only at the start of a dialog and only when a
        /// local database exists. An existing file is deleted either way, so a saved context is
        /// used at most once. Command elements are rebuilt by name: Alert, Install, Sync, Get, Put
        /// and Exec for outgoing commands, and Status and Results for incoming ones.
        /// </summary>
        private void Deserialize()
        {
            string fileName=ContextFullFileName;

            if (File.Exists(fileName))
            {
                if (m_bFirstMessage && m_oClientApp.ExistsDatabase())
                {
                    m_oClientApp.InfoMessage("Deserialize", null, false);
                    using (XmlTextReader reader = new XmlTextReader(fileName))
                    {
                        // With no resolver, external entities and DTDs are not fetched while
                        // reading.
                        reader.XmlResolver = null;

                        DOMOperationBase dom = new DOMOperationImpl(_codePage);

                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                switch (reader.Name)
                                {
                                    case "CodePage":
                                        // A saved code page replaces the static value and rebuilds
                                        // both the DOM helper and the packager. It must come
                                        // before the command elements, as Serialize writes it, or
                                        // the commands are decoded with the old code page.
                                        _codePage = Convert.ToInt32(reader.ReadString());
                                        dom = new DOMOperationImpl(_codePage);
                                        InitPackager();
                                        break;
                                    case "CmdID":
                                        // The counters resume from the saved values, so new IDs
                                        // continue the old sequence and still match queued
                                        // commands.
                                        cmdId = Convert.ToInt16(reader.ReadString());
                                        break;
                                    case "MsgID":
                                        msgId = Convert.ToInt16(reader.ReadString());
                                        break;
                                    case "CurrentState":
                                        // Parsing is case-sensitive, and a name that is not a
                                        // ClientState member throws.
                                        m_currentState = (ClientState)Enum.Parse(typeof(ClientState), reader.ReadString(), false);
                                        break;
                                    case "SyncSessionID":
                                        m_strSyncSessionID = reader.ReadString();
                                        break;
                                    case "StartURL":
                                        m_strStartURL = reader.ReadString();
                                        break;
                                    case "Cookie":
                                        _cookie = reader.ReadString();
                                        break;
                                    case "SameStructure":
                                        _sameStructure = Convert.ToBoolean(reader.ReadString());
                                        break;
                                    case "CmdsOut":
                                        // Reads child elements until the closing CmdsOut tag.
                                        if (!reader.IsEmptyElement)
                                        {
                                            while (reader.Read())
                                            {
                                                if (reader.NodeType == XmlNodeType.EndElement)
                                                    break;
                                                if (reader.NodeType == XmlNodeType.Element)
                                                {
                                                    string cname = reader.Name;
                                                    MemoryStream ms = new MemoryStream();
                                                    byte[] buff = new byte[1024];
                                                    int len;
                                                    // Decodes the element's Base64 text in 1024-byte
                                                    // pieces until the reader has moved off the element.
                                                    do
                                                    {
                                                        len = reader.ReadBase64(buff, 0, buff.Length);
                                                        ms.Write(buff, 0, len);
                                                    }
                                                    while (reader.Name == cname);
                                                    IElement ie = dom.toElement(ms.ToArray(), cname);
                                                    AbstractCommand ac = null;
                                                    switch (cname)
                                                    {
                                                        case "Alert":
                                                            ac = new AlertCommand(dom, ie);
                                                            break;
                                                        case "Install":
                                                            ac = new InstallCommand(dom, ie);
                                                            break;
                                                        case "Sync":
                                                            ac = new SyncCommand(dom, ie);
                                                            break;
                                                        case "Get":
                                                            ac = new GetCommand(dom, ie);
                                                            break;
                                                        case "Put":
                                                            ac = new PutCommand(dom, ie);
                                                            break;
                                                        case "Exec":
                                                            ac = new ExecCommand(dom, ie);
                                                            break;
                                                    }
                                                    m_aCmdsOut.Add(ac);
                                                }
                                            }
                                        }
                                        break;
                                    case "CmdsIn":
                                        // Same reading loop as CmdsOut; only Status and Results
                                        // elements become commands.
                                        if (!reader.IsEmptyElement)
                                        {
                                            while (reader.Read())
                                            {
                                                if (reader.NodeType == XmlNodeType.EndElement)
                                                    break;
                                                if (reader.NodeType == XmlNodeType.Element)
                                                {
                                                    string cname = reader.Name;
                                                    MemoryStream ms = new MemoryStream();
                                                    byte[] buff = new byte[1024];
                                                    int len;
                                                    do
                                                    {
                                                        len = reader.ReadBase64(buff, 0, buff.Length);
                                                        ms.Write(buff, 0, len);
                                                    }
                                                    while (reader.Name == cname);
                                                    IElement ie = dom.toElement(ms.ToArray(), cname);
                                                    AbstractCommand ac = null;
                                                    switch (cname)
                                                    {
                                                        case "Status":
                                                            ac = new StatusCommand(dom, ie);
                                                            break;
                                                        case "Results":
                                                            ac = new ResultsCommand(dom, ie);
                                                            break;
                                                    }
                                                    m_aCmdsIn.Add(ac);
                                                }
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
                File.Delete(fileName);
            }
        }
	}
}
