// Stand-in for the Android host's API (Android.Database, Android.Database.Sqlite): only what FenrovoNexus calls; hands on to Mono.Data.Sqlite with parameters for values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Mono.Data.Sqlite;

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        void Close();
        void SetNotificationUri(ContentResolver cr, Android.Net.Uri notifyUri);
    }

    /// <summary>The rows of a query, read when the query ran.</summary>
    internal sealed class RowCursor : ICursor
    {
        internal readonly string[] Columns;
        internal readonly List<object[]> Rows;
        int _position = -1;

        public RowCursor(string[] columns, List<object[]> rows)
        {
            Columns = columns;
            Rows = rows;
        }

        public int Count => Rows.Count;

        public bool MoveToFirst()
        {
            _position = 0;
            return Rows.Count > 0;
        }

        public bool MoveToNext()
        {
            if (_position < Rows.Count) _position++;
            return _position < Rows.Count;
        }

        public int GetColumnIndex(string columnName)
        {
            return Array.FindIndex(Columns, c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// On a row before the first or past the last, this throws InvalidOperationException.
        /// Android throws CursorIndexOutOfBoundsException with the same message.
        /// </summary>
        public string GetString(int columnIndex)
        {
            if (_position < 0 || _position >= Rows.Count)
                throw new InvalidOperationException("Index " + _position + " requested, with a size of " + Rows.Count);
            var value = Rows[_position][columnIndex];
            return value == null || value is DBNull ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Close and Dispose do nothing, so the rows stay readable afterwards. An Android cursor
        /// cannot be read once it is closed.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Both arguments are ignored and no change notification is registered. On Android, the
        /// cursor is told when data under the uri changes.
        /// </summary>
        public void SetNotificationUri(ContentResolver cr, Android.Net.Uri notifyUri)
        {
        }
    }

    public static class DatabaseUtils
    {
        public static string SqlEscapeString(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}

namespace Android.Database.Sqlite
{
    /// <summary>One SQLite connection; each call holds its lock, so threads take turns as on Android.</summary>
    public class SQLiteDatabase : Java.Lang.Object
    {
        readonly SqliteConnection _connection;

        internal SQLiteDatabase(string path)
        {
            _connection = new SqliteConnection("Data Source=" + path);
            _connection.Open();
        }

        SqliteCommand Command(string sql, IEnumerable<object> args)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            foreach (var arg in args ?? Enumerable.Empty<object>())
                command.Parameters.Add(new SqliteParameter { Value = arg ?? DBNull.Value });
            return command;
        }

        internal object Scalar(string sql)
        {
            lock (this)
                using (var command = Command(sql, null))
                    return command.ExecuteScalar();
        }

        public void ExecSQL(string sql)
        {
            lock (this)
                using (var command = Command(sql, null))
                    command.ExecuteNonQuery();
        }

        static string Where(string whereClause)
        {
            return string.IsNullOrEmpty(whereClause) ? "" : " WHERE " + whereClause;
        }

        /// <summary>The new row's id, or -1 when the insert fails.</summary>
        public long Insert(string table, string nullColumnHack, ContentValues values)
        {
            var pairs = values?.Values ?? new List<KeyValuePair<string, string>>();
            string sql = pairs.Count > 0
                ? "INSERT INTO " + table + " (" + string.Join(", ", pairs.Select(p => p.Key)) + ") VALUES (" + string.Join(", ", pairs.Select(p => "?")) + ")"
                : "INSERT INTO " + table + " (" + nullColumnHack + ") VALUES (NULL)";
            lock (this)
            {
                try
                {
                    using (var command = Command(sql, pairs.Select(p => (object)p.Value)))
                        command.ExecuteNonQuery();
                    using (var command = Command("SELECT last_insert_rowid()", null))
                        return Convert.ToInt64(command.ExecuteScalar());
                }
                catch (SqliteException)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Android throws IllegalArgumentException when values is null or empty. This stub has no
        /// such check, so an empty set builds a bare SET clause that SQLite rejects.
        /// </summary>
        public int Update(string table, ContentValues values, string whereClause, string[] whereArgs)
        {
            var pairs = values.Values;
            var sql = "UPDATE " + table + " SET " + string.Join(", ", pairs.Select(p => p.Key + " = ?")) + Where(whereClause);
            lock (this)
                using (var command = Command(sql, pairs.Select(p => (object)p.Value).Concat(whereArgs ?? new string[0])))
                    return command.ExecuteNonQuery();
        }

        public int Delete(string table, string whereClause, string[] whereArgs)
        {
            lock (this)
                using (var command = Command("DELETE FROM " + table + Where(whereClause), whereArgs))
                    return command.ExecuteNonQuery();
        }

        internal ICursor Query(string sql, string[] args)
        {
            lock (this)
                using (var command = Command(sql, args))
                using (var reader = command.ExecuteReader())
                {
                    var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    return new Android.Database.RowCursor(columns, rows);
                }
        }
    }

    /// <summary>Opens &lt;device&gt;/data/&lt;name&gt;: OnCreate for a new database, OnUpgrade for an older version (SQLite's user_version).</summary>
    public abstract class SQLiteOpenHelper : Java.Lang.Object
    {
        readonly string _name;
        readonly int _version;
        SQLiteDatabase _db;

        protected SQLiteOpenHelper(Context context, string name, object factory, int version)
        {
            _name = name;
            _version = version;
        }

        public abstract void OnCreate(SQLiteDatabase db);
        public abstract void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion);

        public SQLiteDatabase WritableDatabase
        {
            get
            {
                lock (this)
                {
                    if (_db != null) return _db;
                    var db = new SQLiteDatabase(Path.Combine(Host.DataDir, _name));
                    int old = Convert.ToInt32(db.Scalar("PRAGMA user_version"));
                    if (old != _version)
                    {
                        db.ExecSQL("BEGIN");
                        try
                        {
                            // A stored version above the helper's also goes to OnUpgrade here.
                            // Android calls onDowngrade in that case, and it throws by default.
                            if (old == 0) OnCreate(db);
                            else OnUpgrade(db, old, _version);
                            db.ExecSQL("PRAGMA user_version = " + _version);
                            db.ExecSQL("COMMIT");
                        }
                        catch
                        {
                            db.ExecSQL("ROLLBACK");
                            throw;
                        }
                    }
                    return _db = db;
                }
            }
        }

        public SQLiteDatabase ReadableDatabase => WritableDatabase;
    }

    public class SQLiteQueryBuilder : Java.Lang.Object
    {
        string _where = "";

        public string Tables { get; set; }

        public void AppendWhere(string inWhere)
        {
            _where += inWhere;
        }

        public ICursor Query(SQLiteDatabase db, string[] projectionIn, string selection, string[] selectionArgs,
            string groupBy, string having, string sortOrder)
        {
            var where = new[] { _where, selection }.Where(w => !string.IsNullOrEmpty(w)).Select(w => "(" + w + ")").ToList();
            var sql = "SELECT " + (projectionIn == null || projectionIn.Length == 0 ? "*" : string.Join(", ", projectionIn))
                + " FROM " + Tables
                + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                + (string.IsNullOrEmpty(groupBy) ? "" : " GROUP BY " + groupBy)
                + (string.IsNullOrEmpty(having) ? "" : " HAVING " + having)
                + (string.IsNullOrEmpty(sortOrder) ? "" : " ORDER BY " + sortOrder);
            return db.Query(sql, selectionArgs);
        }
    }
}
