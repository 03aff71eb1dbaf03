/*
 * Declares the application side of a sync session, in groups. It holds session settings, the local
 * database's lifecycle from existence check and backup through install, initialize, complete,
 * uninstall and rollback, and per-table data exchange in which GetData yields rows and PutData
 * takes Item arrays. It also reports traffic and progress, and shows messages that carry callbacks
 * for the caller to run.
 */
using System;
using System.Collections;
using Nexus.Protocol.HiveSync;

namespace Nexus.Client
{
    /// <summary>
    /// The application side of a sync session: what ClientLogic drives.
    /// </summary>
    public interface INexusClientApplication
    {
        string ConnectionString { get; set; }
        string ApplicationName { get; set; }
        string ApplicationVersion { get; set; }
        string ApplicationFolder { get; set; }
        string Username { get; set; }
        DateTime LastSync { get; set; }
        DateTime NextSync { get; set; }
        int TableCount { get; }

        bool ExistsDatabase();
        void BackupDatabase();
        void Install(bool sameStructure);
        void Initialize(bool sameApplication);
        void Complete();
        void Uninstall();
        void Rollback();

        void CreateTable(string tableName);
        void CreateTableStructure(string tableName, Item[] items);
        void RemoveTable(string tableName);
        void CommitTable(string tableName);
        ArrayList GetData(string tableName, bool fastSync);
        ArrayList PutData(string tableName, Item[] items);

        void BytesSent(long sent);
        void BytesRecvd(long recvd);
        void UpdateProgress(string tableName, int itemCount, int itemPos);
        void UpdateItemProgress(string tableName, int total, int offset);
        void UpdateView();
        void CalculateNetworkStrength();

        void LogMessage(string message, bool logInErrorFile);
        void LogMessage(string message);
        /// <summary>
        /// The completion action belongs to the caller, and completed defaults to false when left
        /// out.
        /// </summary>
        void InfoMessage(string message, Action completionAction, bool completed = false);
        /// <summary>
        /// Takes one action for a yes answer and another for a no answer, so each branch is
        /// supplied by the caller.
        /// </summary>
        void ConfirmMessage(string message, Action actionOnYesAnswer, Action actionOnNoAnswer);
        void HandleError(Exception e);
    }
}
