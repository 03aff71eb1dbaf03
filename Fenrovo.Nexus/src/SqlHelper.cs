using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Codecs.Binary;

namespace Fenrovo.Nexus
{
    /// <summary>
    /// The client's SQLite database: the Nexus data row, the synchronized tables and the marks of
    /// the rows changed in them since the last commit.
    /// </summary>
    public class SqlHelper : IDisposable
    {
        #region Constants

        const string NexusDataTable = "__NexusData";
        const string ChangesTable   = "__NexusChanges";
        const int    CodePage       = 65001;

        #endregion

        #region Fields

        SqliteConnection _connection;
        SqliteTransaction _transaction;

        #endregion

        #region Construction

        /// <summary>
        /// Opens a connection to the database of the connection string.
        /// </summary>
        public SqlHelper (string connectionString)
        {
            _connection = new SqliteConnection (connectionString);
            _connection.Open ();
        }

        /// <summary>
        /// Tells whether the connection is open.
        /// </summary>
        public bool IsCorrectlyInitialized ()
        {
            return _connection != null && _connection.State == ConnectionState.Open;
        }

        /// <summary>
        /// Rolls back an open transaction and closes the connection.
        /// </summary>
        public void Dispose ()
        {
            try {
                RollbackTransaction ();
            }
            finally {
                if (_connection != null) {
                    _connection.Dispose ();
                    _connection = null;
                }
            }
        }

        #endregion

        #region Database File

        /// <summary>
        /// Gets the file path of a connection string ("Data Source=/path/Data.db").
        /// </summary>
        static string DatabasePath (string connectionString)
        {
            if (string.IsNullOrEmpty (connectionString)) {
                return string.Empty;
            }
            return new SqliteConnectionStringBuilder (connectionString).DataSource ?? string.Empty;
        }

        /// <summary>
        /// Tells whether the database file exists.
        /// </summary>
        public static bool ExistsDatabase (string connectionString)
        {
            return File.Exists (DatabasePath (connectionString));
        }

        /// <summary>
        /// Creates the folder and an empty database file.
        /// </summary>
        public static void CreateDatabase (string connectionString)
        {
            string path = DatabasePath (connectionString);
            string folder = Path.GetDirectoryName (path);
            if (!string.IsNullOrEmpty (folder)) {
                Directory.CreateDirectory (folder);
            }
            SqliteConnection.CreateFile (path);
        }

        /// <summary>
        /// Deletes the database file.
        /// </summary>
        public static void DeleteDatabase (string connectionString)
        {
            string path = DatabasePath (connectionString);
            if (File.Exists (path)) {
                File.Delete (path);
            }
        }

        /// <summary>
        /// Copies the database file to the Backup folder under FileHelper.RootDirectory, where
        /// the SendDb command picks it up. Does nothing when there is no database file.
        /// </summary>
        public static void BackupDatabase (string connectionString)
        {
            string path = DatabasePath (connectionString);
            if (!File.Exists (path)) {
                return;
            }
            string folder = Path.Combine (FileHelper.RootDirectory, "Backup");
            Directory.CreateDirectory (folder);
            File.Copy (path, Path.Combine (folder, Path.GetFileName (path)), true);
        }

        #endregion

        #region Nexus Data

        /// <summary>
        /// Creates the Nexus data table with its one row: no name, no version, no last sync.
        /// </summary>
        public void ExecuteNexusDataInitialization ()
        {
            Execute ("CREATE TABLE IF NOT EXISTS " + NexusDataTable + " (ApplicationName TEXT NOT NULL DEFAULT '', ApplicationVersion TEXT NOT NULL DEFAULT '', LastSync TEXT)");
            Execute ("INSERT INTO " + NexusDataTable + " (LastSync) SELECT NULL WHERE NOT EXISTS (SELECT 1 FROM " + NexusDataTable + ")");
        }

        /// <summary>
        /// Tells whether the Nexus data table exists.
        /// </summary>
        public bool ExistsNexusDataTable ()
        {
            return Convert.ToInt32 (Scalar ("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @p0", NexusDataTable)) > 0;
        }

        /// <summary>
        /// Gets a command selecting the application's name, version and last sync (text or NULL),
        /// in that order.
        /// </summary>
        public SqliteCommand SelectFromNexusDataCommand ()
        {
            return Command ("SELECT ApplicationName, ApplicationVersion, LastSync FROM " + NexusDataTable + " LIMIT 1");
        }

        /// <summary>
        /// Stores the version and the last sync (NULL for DateTime.MinValue or MaxValue) with the
        /// install file name of the current mobile application; creates the table if missing.
        /// </summary>
        public void ExecuteNexusDataSetFinalized (string version, DateTime lastSync)
        {
            ExecuteNexusDataInitialization ();
            MobileApp app = ClientSettings.AppWithName (ClientSettings.CurrentSettings.MobileApp);
            object sync = lastSync == DateTime.MinValue || lastSync == DateTime.MaxValue
                ? null
                : lastSync.ToString ("s", CultureInfo.InvariantCulture);
            Execute ("UPDATE " + NexusDataTable + " SET ApplicationName = @p0, ApplicationVersion = @p1, LastSync = @p2",
                     app?.Apk ?? "", version ?? "", sync);
        }

        #endregion

        #region Tables

        /// <summary>
        /// Creates the table (its LUID is SQLite's rowid) with one column an item (Meta.Name,
        /// Meta.Type), and the triggers that mark its changed rows in the changes table: one mark
        /// a row, the latest action, except that an inserted row stays inserted when updated and
        /// loses its mark when deleted, and a deleted row whose rowid SQLite hands out again to a
        /// new row (it reuses the highest) becomes an update of that LUID.
        /// </summary>
        public void CreateTable (string table, Item[] columns)
        {
            List<string> definitions = new List<string> ();
            foreach (Item column in columns) {
                definitions.Add ((Quote (column.Meta.Name) + " " + column.Meta.Type).Trim ());
            }
            Execute (string.Format ("CREATE TABLE IF NOT EXISTS {0} ({1})", Quote (table), string.Join (", ", definitions)));
            Execute ("CREATE TABLE IF NOT EXISTS " + ChangesTable + " (TableName TEXT NOT NULL, LUID INTEGER NOT NULL, Action INTEGER NOT NULL, PRIMARY KEY (TableName, LUID))");

            // Trigger bodies take no parameters, so the table name goes in as a quoted literal.
            string mark = "TableName = " + Literal (table) + " AND LUID = {0}.rowid";
            string replace = "INSERT OR REPLACE INTO " + ChangesTable + " (TableName, LUID, Action) ";
            int insert = (int)ReqClientAction.INSERT;
            int update = (int)ReqClientAction.UPDATE;
            int delete = (int)ReqClientAction.DELETE;

            Execute (string.Format ("CREATE TRIGGER IF NOT EXISTS {0} AFTER INSERT ON {1} BEGIN {2}VALUES ({3}, NEW.rowid, COALESCE ((SELECT {4} FROM {5} WHERE {6} AND Action = {7}), {8})); END",
                                    Quote ("__NexusInsert_" + table), Quote (table), replace, Literal (table), update, ChangesTable, string.Format (mark, "NEW"), delete, insert));
            Execute (string.Format ("CREATE TRIGGER IF NOT EXISTS {0} AFTER UPDATE ON {1} BEGIN {2}VALUES ({3}, NEW.rowid, COALESCE ((SELECT Action FROM {4} WHERE {5} AND Action = {6}), {7})); END",
                                    Quote ("__NexusUpdate_" + table), Quote (table), replace, Literal (table), ChangesTable, string.Format (mark, "NEW"), insert, update));
            Execute (string.Format ("CREATE TRIGGER IF NOT EXISTS {0} AFTER DELETE ON {1} BEGIN {2}SELECT {3}, OLD.rowid, {4} WHERE NOT EXISTS (SELECT 1 FROM {5} WHERE {6} AND Action = {7}); DELETE FROM {5} WHERE {6} AND Action = {7}; END",
                                    Quote ("__NexusDelete_" + table), Quote (table), replace, Literal (table), delete, ChangesTable, string.Format (mark, "OLD"), insert));
        }

        /// <summary>
        /// Gets the rows changed since the last commit (fastSync: inserted and updated rows with
        /// their values, deleted rows without), or else every row as an update.
        /// </summary>
        public Item[] ExecuteSelect (string table, bool fastSync)
        {
            // A unary plus gives each value as SQLite stores it, not converted by the declared
            // type of its column (DATETIME, BIT, REAL, ...).
            string values = string.Join (", ", Columns (table).ConvertAll (c => "+t." + Quote (c)));
            SqliteCommand command = fastSync
                ? Command (string.Format ("SELECT c.LUID, c.Action, t.rowid, {0} FROM {1} c LEFT JOIN {2} t ON t.rowid = c.LUID WHERE c.TableName = @p0 ORDER BY c.LUID",
                                          values, ChangesTable, Quote (table)), table)
                : Command (string.Format ("SELECT t.rowid, {0}, t.rowid, {1} FROM {2} t ORDER BY t.rowid",
                                          (int)ReqClientAction.UPDATE, values, Quote (table)));

            List<Item> items = new List<Item> ();
            using (command) {
                using (SqliteDataReader reader = command.ExecuteReader ()) {
                    while (reader.Read ()) {
                        Meta meta = new Meta ();
                        meta.LUID = Convert.ToInt32 (reader.GetValue (0));
                        meta.Action = (ReqClientAction)Convert.ToInt32 (reader.GetValue (1));
                        if (meta.Action == ReqClientAction.DELETE) {
                            items.Add (new Item (meta, null));
                        }
                        else if (!reader.IsDBNull (2)) {
                            items.Add (new Item (meta, RowData (reader, 3)));
                        }
                    }
                }
            }
            return items.ToArray ();
        }

        /// <summary>
        /// Inserts a row (values in column order) and returns its new LUID. This and the other
        /// writes of rows from the server leave no change mark.
        /// </summary>
        public int ExecuteInsert (string table, byte[] rowData)
        {
            List<string> columns = Columns (table);
            object[] values = RowValues (rowData, columns.Count);
            List<string> names = columns.GetRange (0, values.Length).ConvertAll (Quote);
            List<string> parameters = new List<string> ();
            for (int i = 0; i < values.Length; i++) {
                parameters.Add ("@p" + i);
            }
            Execute (string.Format ("INSERT INTO {0} ({1}) VALUES ({2})", Quote (table), string.Join (", ", names), string.Join (", ", parameters)), values);
            using (SqliteCommand command = GetLastInsertCmd ()) {
                return Unmark (table, Convert.ToInt32 (command.ExecuteScalar ()));
            }
        }

        /// <summary>
        /// Updates the row of the LUID with the values (in column order); returns the rows
        /// touched, 0 for an unknown LUID.
        /// </summary>
        public int ExecuteUpdate (string table, byte[] rowData, int luid)
        {
            List<string> columns = Columns (table);
            object[] values = RowValues (rowData, columns.Count);
            List<string> sets = new List<string> ();
            for (int i = 0; i < values.Length; i++) {
                sets.Add (Quote (columns[i]) + " = @p" + i);
            }
            object[] parameters = new object[values.Length + 1];
            values.CopyTo (parameters, 0);
            parameters[values.Length] = luid;
            int touched = Execute (string.Format ("UPDATE {0} SET {1} WHERE rowid = @p{2}", Quote (table), string.Join (", ", sets), values.Length), parameters);
            Unmark (table, luid);
            return touched;
        }

        /// <summary>
        /// Deletes the row of the LUID.
        /// </summary>
        public void ExecuteDelete (string table, int luid)
        {
            Execute ("DELETE FROM " + Quote (table) + " WHERE rowid = @p0", luid);
            Unmark (table, luid);
        }

        /// <summary>
        /// Removes the change mark that one of these writes from the server left on the LUID's
        /// row: only the rows changed on the device are sent back. Returns the LUID.
        /// </summary>
        int Unmark (string table, int luid)
        {
            Execute ("DELETE FROM " + ChangesTable + " WHERE TableName = @p0 AND LUID = @p1", table, luid);
            return luid;
        }

        /// <summary>
        /// Gets a command reading the rowid of the last insert on this connection.
        /// </summary>
        public SqliteCommand GetLastInsertCmd ()
        {
            return Command ("SELECT last_insert_rowid()");
        }

        /// <summary>
        /// Clears the table's change marks.
        /// </summary>
        public void ExecuteCommit (string table)
        {
            Execute ("DELETE FROM " + ChangesTable + " WHERE TableName = @p0", table);
        }

        /// <summary>
        /// Empties the table and clears its change marks.
        /// </summary>
        public void CleanUp (string table)
        {
            Execute ("DELETE FROM " + Quote (table));
            ExecuteCommit (table);
        }

        #endregion

        #region Transactions

        /// <summary>
        /// Begins a transaction that the commands created until its end take part in.
        /// </summary>
        public void BeginTransaction ()
        {
            if (_transaction != null) {
                throw new InvalidOperationException ("A transaction is already open");
            }
            _transaction = _connection.BeginTransaction ();
        }

        /// <summary>
        /// Commits the open transaction.
        /// </summary>
        public void CommitTransaction ()
        {
            if (_transaction == null) {
                throw new InvalidOperationException ("No transaction is open");
            }
            try {
                _transaction.Commit ();
            }
            finally {
                // A failed commit is rolled back by the dispose.
                _transaction.Dispose ();
                _transaction = null;
            }
        }

        /// <summary>
        /// Rolls back the open transaction, if any.
        /// </summary>
        public void RollbackTransaction ()
        {
            if (_transaction == null) {
                return;
            }
            try {
                _transaction.Rollback ();
            }
            finally {
                _transaction.Dispose ();
                _transaction = null;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Quotes an identifier.
        /// </summary>
        static string Quote (string name)
        {
            return "\"" + name.Replace ("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Quotes a string literal (only for trigger bodies, which take no parameters).
        /// </summary>
        static string Literal (string text)
        {
            return "'" + text.Replace ("'", "''") + "'";
        }

        /// <summary>
        /// Creates a command in the open transaction with the values as parameters @p0, @p1, ...
        /// (null for NULL).
        /// </summary>
        SqliteCommand Command (string sql, params object[] values)
        {
            SqliteCommand command = _connection.CreateCommand ();
            command.CommandText = sql;
            command.Transaction = _transaction;
            for (int i = 0; i < values.Length; i++) {
                command.Parameters.AddWithValue ("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        int Execute (string sql, params object[] values)
        {
            using (SqliteCommand command = Command (sql, values)) {
                return command.ExecuteNonQuery ();
            }
        }

        object Scalar (string sql, params object[] values)
        {
            using (SqliteCommand command = Command (sql, values)) {
                return command.ExecuteScalar ();
            }
        }

        /// <summary>
        /// Gets the table's column names in order.
        /// </summary>
        List<string> Columns (string table)
        {
            List<string> columns = new List<string> ();
            using (SqliteCommand command = Command ("PRAGMA table_info (" + Quote (table) + ")")) {
                using (SqliteDataReader reader = command.ExecuteReader ()) {
                    while (reader.Read ()) {
                        columns.Add (Convert.ToString (reader["name"]));
                    }
                }
            }
            if (columns.Count == 0) {
                throw new ArgumentException ("No such table: " + table);
            }
            return columns;
        }

        /// <summary>
        /// Writes the reader's values from the first column on as one Item element holding a Data
        /// element a value.
        /// </summary>
        static Data RowData (SqliteDataReader reader, int first)
        {
            Data[] values = new Data[reader.FieldCount - first];
            for (int i = 0; i < values.Length; i++) {
                values[i] = new Data (DataValue (reader.GetValue (first + i)));
            }
            MemoryStream ms = new MemoryStream ();
            new DOMOperationImpl (CodePage).toStream ("Item", values, ms);
            return new Data (ms.ToArray ());
        }

        /// <summary>
        /// Gets a stored value as the codec carries it: int, string, byte[], null, or the
        /// invariant text of anything else.
        /// </summary>
        static object DataValue (object value)
        {
            if (value == null || value is DBNull) {
                return null;
            }
            if (value is long) {
                long l = (long)value;
                return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l.ToString (CultureInfo.InvariantCulture);
            }
            if (value is double) {
                return ((double)value).ToString ("R", CultureInfo.InvariantCulture);
            }
            if (value is string || value is byte[]) {
                return value;
            }
            return Convert.ToString (value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a row's values back from its Item element (null for NULL).
        /// </summary>
        static object[] RowValues (byte[] rowData, int columnCount)
        {
            IElement row = new DOMOperationImpl (CodePage).toElement (rowData, "Item");
            List<object> values = new List<object> ();
            foreach (IElement value in row.Children) {
                values.Add (value.Value);
            }
            if (values.Count > columnCount) {
                throw new ArgumentException (string.Format ("The row has {0} values for {1} columns", values.Count, columnCount));
            }
            return values.ToArray ();
        }

        #endregion
    }
}
