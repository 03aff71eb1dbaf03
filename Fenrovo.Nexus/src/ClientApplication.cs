using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Android.Net;
using Android.Content;
using Mono.Data.Sqlite;
using Android.Telephony;

using Nexus.Client;
using Nexus.Protocol.HiveSync;
using Nexus.Core;

namespace Fenrovo.Nexus
{
    /// <summary>
    /// Implementation of INexusClientApplication
    /// </summary>
    public class ClientApplication : INexusClientApplication
    {
        #region Fields

        readonly Main _ui;
        readonly Context _context = null;
        string _applicationName = string.Empty;

        SqlHelper _sqlHelper = null;

        #endregion



        #region Construction

        /// <summary>
        /// Constructor takes a reference to the mdi form (needed for callbacks)
        /// </summary>
        public ClientApplication (Main ui, Context context)
        {
            // MinValue marks that no sync has been scheduled yet.
            this.NextSync    = DateTime.MinValue;   // DateTime.MinValue for inital
            this.LastSync    = DateTime.MaxValue;

            this.ApplicationVersion  = "";
            this.ApplicationName     = "";

            _ui 	        = ui;
            _context        = context;
        }

        #endregion

        #region property SqlHelperInstance

        /// <summary>
        /// Gets the sql helper instance
        /// </summary>
        private SqlHelper SqlHelperInstance {
            // The helper is rebuilt whenever it is null or reports it is not initialized, so
            // callers may get a new connection after a dispose.
            get {
                if (_sqlHelper == null || !_sqlHelper.IsCorrectlyInitialized()) {
                    _sqlHelper = new SqlHelper (this.ConnectionString);
                }
                return _sqlHelper;
            }
        }

        #endregion

        #region Implementation of INexusClientApplication

        #region ConnectionString

        /// <summary>
        /// Gets or sets the ConnectionString
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // A non-empty ClientLocation takes precedence over the stored connection string;
                // backslashes become forward slashes, e.g. "a\b" gives "Data Source=a/b/Data.db".
                try {
                    return 
                        ClientSettings.CurrentSettings.ClientLocation.Length > 0 
                            ? string.Format ("Data Source={0}", Path.Combine (ClientSettings.CurrentSettings.ClientLocation, "Data.db").Replace("\\","/"))
                            : ClientSettings.CurrentSettings.ConnectionString;
                }
                catch (Exception ex) {
                    // On a settings failure the error is shown and an empty connection string is
                    // returned instead of throwing.
                    this._ui.ShowError (ex.Message);
                    return "";
                }
            }
            set
            {
                 ClientSettings.CurrentSettings.ConnectionString = value;
            }
        }

        #endregion

        #region ApplicationName

        /// <summary>
        /// Gets or sets the ApplicationName
        /// </summary>
        public string ApplicationName
        {
            get
            {
                return _applicationName;
            }
            set
            {
                // Only a real change is pushed to ClientSettings, so setting the same name again
                // does not call UpdateMobileApp.
                if (_applicationName!=value) {
                    _applicationName = value;
                    ClientSettings.UpdateMobileApp (_applicationName);
                }
            }
        }

        #endregion

        #region ApplicationFolder

        /// <summary>
        /// Gets or sets the ApplicationFolder
        /// </summary>
        public string ApplicationFolder
        {
            get
            {
                return ClientSettings.CurrentSettings.ClientLocation;
            }
            set
            {
                 ClientSettings.CurrentSettings.ClientLocation = value;
            }
        }

        #endregion

        #region ApplicationVersion

        /// <summary>
        /// Gets or sets the ApplicationVersion
        /// </summary>
        public string ApplicationVersion
        {
            get;
            set;
        }

        #endregion

        #region Password

        /// <summary>
        /// Gets the Password
        /// </summary>
        public string Password
        {
            get
            {
                return null;
            }
        }

        #endregion

        #region Username

        /// <summary>
        /// Gets or sets the Username
        /// </summary>
        public string Username
        {
            get
            {
                return  ClientSettings.CurrentSettings.Username;
            }
            set
            {
                 ClientSettings.CurrentSettings.Username = value;
            }
        }

        #endregion

        #region LanguageCode

        /// <summary>
        /// Gets or sets the LanguageCode
        /// </summary>
        public string LanguageCode {
            get {
                return  ClientSettings.CurrentSettings.LanguageCode;
            }
            set {
                ClientSettings.CurrentSettings.LanguageCode = value;
            }
        }

        #endregion

        #region LastSync

        /// <summary>
        /// Gets or sets the LastSync
        /// </summary>
        public DateTime LastSync
        {
            get;
            set;
        }

        #endregion

        #region ConnectUrl

        /// <summary>
        /// Gets the ConnectUrl
        /// </summary>
        public string ConnectUrl
        {
            get
            {
                return  ClientSettings.CurrentSettings.ServerLocation;
            }
        }

        #endregion

        #region NextSync

        /// <summary>
        /// Gets or sets the NextSync
        /// </summary>
        public DateTime NextSync
        {
            get;
            set;
        }

        #endregion

        #region TableCount

        /// <summary>
        /// Gets the TableCount
        /// </summary>
        public int TableCount
        {
            get
            {
                return 0;
            }
        }

        #endregion

        #region ExistsDatabase

        /// <summary>
        /// Checks whether database file exists.
        /// </summary>
        public bool ExistsDatabase ()
        {
            return SqlHelper.ExistsDatabase (ConnectionString);
        }

        #endregion

        #region BackupDatabase

        /// <summary>
        /// Does database backup.
        /// </summary>
        public void BackupDatabase ()
        {
            SqlHelper.BackupDatabase (this.ConnectionString);
        }

        #endregion

        #region DeleteDatabase

        /// <summary>
        /// Does database deleting.
        /// </summary>
        private void DeleteDatabase ()
        {
            // The helper is disposed first so the database file is not held open while it is
            // deleted.
            if (_sqlHelper != null) {
                _sqlHelper.Dispose ();
                _sqlHelper = null;
            }
            SqlHelper.DeleteDatabase (this.ConnectionString);
        }

        #endregion

        #region Install

        /// <summary>
        /// Installs the specified sameStructure.  This does a kind of synonym for administrative updates - don't kill existing data,
        /// since it might be invoked at runtime.
        /// </summary>
        /// <param name="sameStructure">if set to <c>true</c> [same structure].</param>
        public void Install (bool sameStructure)
        {
            _ui.SetStatus("Installing application");

            try {
                // A different structure discards the existing database; the same structure keeps
                // data, since this may run at runtime.
                if (this.ExistsDatabase () && !sameStructure) {
                    DeleteDatabase ();
                }
                if (!this.ExistsDatabase ()) {
                    SqlHelper.CreateDatabase (this.ConnectionString);
                    SqlHelperInstance.ExecuteNexusDataInitialization ();
                }
            }
            catch (System.Exception) {
                // Any failure during install removes a partly created database before the
                // exception is rethrown.
                if (ExistsDatabase ()) {
                    DeleteDatabase ();
                }
                throw;
            }
        }

        #endregion

        #region Initialize

        /// <summary>
        /// Prereqs file exists and a Config table exists, and is configured appropriately.
        /// </summary>
        public void Initialize (bool sameApplication)
        {
            _ui.SetStatus("Initializing");

             if (!ExistsDatabase ()) {
                 return;
             }
             // A database file without the Nexus data table is treated as unusable and deleted,
             // leaving the client uninitialized.
             if (this.ExistsDatabase () && !SqlHelperInstance.ExistsNexusDataTable ()) {
                 DeleteDatabase ();
                 return;
            }
            
            this._ui.Initialize ();

            if (!sameApplication) {

                _ui.SetStatus ("Loading settings");
                
                //  Load app state.  This defines the goalposts as they apply to this client application.

                using (SqliteCommand command = SqlHelperInstance.SelectFromNexusDataCommand ()) {
                    using (SqliteDataReader reader = command.ExecuteReader (CommandBehavior.SingleRow)) {
                        if (reader.Read ()) {

                            ApplicationName     = reader.GetString (0);
                            // The version stays "0" unless a mobile app is configured, the
                            // application name is non-empty and a matching package is installed,
                            // so a missing app forces a version mismatch.
                            ApplicationVersion = "0";
                            // Use ClientApplication Name to get Android PackageInfo
                            // Prepare Details for User Dialog: Version Text; Black or Red Icon  
                            if (!string.IsNullOrEmpty(ClientSettings.CurrentSettings.MobileApp))
                            {
                                IList<Android.Content.PM.ApplicationInfo> apps = _context.PackageManager.GetInstalledApplications(0);
                                if (ApplicationName.Length > 0)
                                {
                                    if (apps.Any(ai => ai.PackageName.Contains(ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Package)))
                                    {
                                        ApplicationVersion = reader.GetString(1);
                                    }
                                }
                            }


                            // Column 2 holds the last sync; null or unparsable text both become
                            // MinValue.
                            if (reader.IsDBNull (2)) {
                                // Same results as LastSync='1/1/1000' in WHERE predicates.
                                LastSync = DateTime.MinValue;
                            }
                            else {
                                DateTime dt;
                                if (!DateTime.TryParse (reader.GetString (2), out dt)) {
                                    dt = DateTime.MinValue;
                                }
                                LastSync = dt;
                            }

                            // Unless an error occurs, first sync criteria will trigger.
                            NextSync = DateTime.Now;
                        }
                        reader.Close ();
                    }
                }
                _ui.SetStatus ("Settings loaded");
            }
        }

        #endregion

        #region Complete

        /// <summary>
        /// Completes the session by storing config data.
        /// </summary>
        public void Complete ()
        {
            _ui.SetStatus ("Saving settings ");

            try {
                // The helper is always disposed in finally, even on failure, so the next access
                // opens a new connection.
                SqlHelperInstance.ExecuteNexusDataSetFinalized (this.ApplicationVersion, this.LastSync);

                _ui.SetStatus ("Settings saved");
                _ui.SetStatus ("Complete");
            }
            catch (System.Exception) {
                _ui.SetStatus ("Incomplete");
                throw;
            }
            finally {
                if (_sqlHelper != null) {
                    _sqlHelper.Dispose ();
                    _sqlHelper = null;
                }
            }
        }

        #endregion

        #region Uninstall

        /// <summary>
        /// Does uninstalling.
        /// </summary>
        public void Uninstall ()
        {
            if (this.ExistsDatabase ()) {

                DeleteDatabase ();
            }

            _ui.SetStatus("Uninstalled");
        }

        #endregion


        #region Table Operations

        public void CommitTable (string tableName)
        {
            _ui.SetStatus ("Commit:  " + tableName);

            try {
                SqlHelperInstance.ExecuteCommit (tableName);

            }
            catch (System.Exception ex) {
                _ui.ShowError (ex.Message);
                throw;
            }
        }

        public void RollbackTable (string tableName)
        {
        }

        public void RemoveTable (string tableName)
        {
            _ui.SetStatus ("Clean up:  " + tableName);
            // Uses the field directly, so this requires a live helper created by an earlier
            // operation.
            _sqlHelper.CleanUp(tableName);
        }

        #endregion


        /// <summary>
        /// Rolls back the specified table.
        /// </summary>
        public void Rollback ()
        {
            if (_sqlHelper == null) {
                return;
            }
            _sqlHelper.Dispose ();
            _sqlHelper = null;
        }


        /// <summary>
        /// Creates the table.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        public void CreateTableStructure (string tableName, global::Nexus.Protocol.HiveSync.Item[] items)
        {
            try {
                SqlHelperInstance.CreateTable (tableName, items);
                _ui.SetStatus ("Created table " + tableName);
            }
            catch(System.Exception ex) {
                _ui.ShowError (ex.Message);
            }
        }





        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <returns></returns>
        public ArrayList GetData (string tableName, bool fastSync)
        {
            try {
                global::Nexus.Protocol.HiveSync.Item[] items = SqlHelperInstance.ExecuteSelect (tableName, fastSync);
                return new System.Collections.ArrayList (items);
            }
            catch (System.Exception ex) {
                // Failures are logged and an empty list is returned, which a caller cannot tell
                // from a table with no data.
                this.LogMessage(System.String.Format("Exception GetData({0}) = {1}", tableName, ex.Message), true);
            }
            return new System.Collections.ArrayList ();
        }


        /// <summary>
        /// Puts the data. Returns an array of Item which contain new LUID's and GUID's, so that the server can 
        /// record these.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="items">The items.</param>
        public ArrayList PutData (string tableName, global::Nexus.Protocol.HiveSync.Item[] items)
        {
            // An empty batch returns at once, so no transaction is opened.
            if (items.Length == 0) {
                return new System.Collections.ArrayList ();
            }

            ArrayList newItemList = new ArrayList(items.Length);
            SqliteCommand getLastCmd;
            // All items go into one transaction: any failure rolls back the whole batch, shows the
            // error and is rethrown, so no new ids are returned for a batch that was not stored.
            try {
                SqlHelperInstance.BeginTransaction ();

                getLastCmd = SqlHelperInstance.GetLastInsertCmd ();
                getLastCmd.Prepare ();

                for (int i = 0; i < items.Length; i++) {
                    Item item = items[i];

                    // Int32.MinValue as LUID marks an item with no local row yet, so it can only
                    // be inserted; any other LUID is tried as an update first.
                    if (item.Meta.LUID > Int32.MinValue) {
                        switch (item.Meta.Action) {
                            case ReqClientAction.UPDATE:
                            case ReqClientAction.INSERT:
                                // The data is copied before the update so the insert fallback gets
                                // its own array.
                                byte[] dataCopy = new byte[item.Data.Value.Count()];
                                item.Data.Value.CopyTo(dataCopy, 0);
                                // An update that touches zero rows means the LUID has no row here,
                                // so the item is inserted instead and its new LUID is reported
                                // back with the original GUID.
                                if (SqlHelperInstance.ExecuteUpdate(tableName, item.Data.Value, item.Meta.LUID) == 0) {
                                   Meta newMeta = new Meta();
                                        Int32 ret = SqlHelperInstance.ExecuteInsert(tableName, dataCopy);
                                        // An insert result of -1 is replaced by the row id read
                                        // from the prepared last-insert command, which must run on
                                        // the same connection inside this transaction.
                                        if (ret == -1) {
                                            ret = Convert.ToInt32(getLastCmd.ExecuteScalar());
                                    }
                                   newMeta.LUID = ret;
                                   newMeta.GUID = item.Meta.GUID;
                                   newItemList.Add(new Item(newMeta, null));
                               }
                               break;
                            case ReqClientAction.DELETE:
                               SqlHelperInstance.ExecuteDelete(tableName, item.Meta.LUID);
                               break;
                        }
                    }
                    else {
                       // A delete for an item with no local row has nothing to remove and is
                       // skipped.
                       if (item.Meta.Action != ReqClientAction.DELETE) {
                          Meta newMeta = new Meta();
                            Int32 ret = SqlHelperInstance.ExecuteInsert(tableName, item.Data.Value);
                            if (ret == -1) {
                                ret = Convert.ToInt32(getLastCmd.ExecuteScalar());
                            }
                            newMeta.LUID = ret;
                            newMeta.GUID = item.Meta.GUID;
                            newItemList.Add(new Item(newMeta, null));
                       }
                    }

                    // UI
                    if (i % 10 == 0) {
                        _ui.SetStatus (string.Format ("{0} block: {1}/{2}", tableName, i, items.Length));
                    }
                }
                 SqlHelperInstance.CommitTransaction ();
            }
            catch (System.Exception ex) {
                SqlHelperInstance.RollbackTransaction ();
                _ui.ShowError (ex.Message);
                throw;
            }

            return newItemList;
        }

        #region Additional Features

        /// <summary>
        /// Occurs once per fragment. Chars sent since the last call.
        /// </summary>
        public void BytesSent (long sent)
        {
            this._ui.BytesSent (sent);
        }

        /// <summary>
        /// Occurs once per fragment. Chars received since the last call.
        /// </summary>
        public void BytesRecvd (long recvd)
        {
            this._ui.BytesRecvd (recvd);
        }



        /// <summary>
        /// Updates the progress.
        /// </summary>
        public void UpdateProgress (string tableName, int itemCount, int itemPos)
        {
            this._ui.UpdateProgress (tableName, itemCount, itemPos);
        }



        /// <summary>
        /// Sets current status. Could both show a modal dialog and write to a log file.
        /// </summary>
        public void SetStatusText (string status)
        {
            this._ui.SetStatus (status);
        }

        #endregion

        #region Messaging

        /// <summary>
        /// logs a message to the error file and the status screen, if logInErrorFile=True
        /// </summary>
        /// <param name="message"></param>
        /// <param name="logInErrorFile"></param>
        public void LogMessage (string message, bool logInErrorFile)
        {
            this._ui.SetStatus (ExtractResource(message), logInErrorFile);
        }

        /// <summary>
        /// Logs the message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogMessage (string message)
        {
            this.LogMessage (message, false);
        }

        /// <summary>
        /// Shows the info.
        /// </summary>
        /// <param name="message">The message.</param>
        public void InfoMessage (string message, Action completionAction, bool completed = false)
        {
            // Messages beginning with "Resources." name a string resource; the text after the
            // first dot is the resource name.
            if (message.StartsWith ("Resources.")) {
                int resourceId = _context.Resources.GetIdentifier (message.Substring (message.IndexOf ('.') + 1), "string", _context.PackageName);
                message = _context.Resources.GetString (resourceId);
            }
             this._ui.ShowInfo (message, completionAction, completed);
         }

        /// <summary>
        /// Shows the confirm.
        /// </summary>
        /// <param name="message">The message.</param>
        public void ConfirmMessage (string message, Action actionOnYesAnswer, Action actionOnNoAnswer)
        {
            if (message.StartsWith ("Resources.")) {
                int resourceId = _context.Resources.GetIdentifier (message.Substring (message.IndexOf ('.') + 1), "string", _context.PackageName);
                message = _context.Resources.GetString (resourceId);
            }
            this._ui.ShowConfirm (message, actionOnYesAnswer, actionOnNoAnswer);
        }

        /// <summary>
        /// Handles the error.
        /// </summary>
        /// <param name="e">The e.</param>
        public void HandleError (System.Exception e)
        {
            if (e is System.OutOfMemoryException) {
                this._ui.ShowError (Resource.String.OutOfMemoryTryAgain);
                return;
            }
            // Server error codes appear in the message in parentheses, e.g. "(12)"; the code is
            // matched ordinally to detect a required client update.
            if (e.Message.IndexOf (String.Format ("({0})", (int)ErrorResponse.ClientUpdateNeeded), StringComparison.Ordinal) != -1) {
                this._ui.ShowError (Resource.String.UpdateInProgress);
                return;
            }
            string message = ExtractResource(e.Message);
            this._ui.ShowError (message);
        }

        private string ExtractResource(string message)
        {
            message = message.Trim ();

            // Format is "Resources.Name{rest}": Name is resolved, and the text inside the
            // outermost braces is resolved recursively and appended.
            if (message.StartsWith ("Resources.")) {
                int start = message.IndexOf ('.') + 1;
                int end = message.IndexOf ('{');
                string tag = string.Empty;
                // When no '{' follows the name, the whole remainder is the name and the tag stays
                // empty, which ends the recursion.
                if (end > start) {
                    tag = message.Substring (end + 1);
                    tag = " " + tag.Remove (tag.LastIndexOf ('}'));
                }
                else {
                    end = message.Length;
                }
                int resourceId = _context.Resources.GetIdentifier (message.Substring (start, end-start), "string", _context.PackageName);
                return _context.Resources.GetString (resourceId) + " " + ExtractResource (tag);
            }
            // Plain text and the empty tag at the end of the recursion come back trimmed but
            // otherwise unchanged.
            return message;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Creates the table command.
        /// </summary>
        /// <param name="commandName">Name of the command.</param>
        public void CreateCommand (string commandName)
        {
             _ui.SetStatus ("Creating command " + commandName);
        }

        /// <summary>
        /// Creates the table.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        public void CreateTable (string tableName)
        {
             _ui.SetStatus ("Creating: " + tableName);
        }

        #endregion


       /// <summary>
       /// Updates the view.
       /// </summary>
       public void UpdateView ()
       {
       }

       public void UpdateItemProgress (string tableName, int total, int offset)
       {
       }



       #region Logging
        /// <summary>
        /// Appends the text to the log file
        /// </summary>
        /// <param name="text">text</param>
        public void AppendLogToFile (string text)
        {
            _ui.AppendLogToFile (text);
        }

        #endregion

        /// <summary>
        /// Calculates the network strength.
        /// </summary>
        public void CalculateNetworkStrength ()
        {
            _ui.CalculateNetworkStrength ();
        }

      #endregion
    }
}
