// Stand-in for the sync server (see README): the server's SQLite database. Its application tables
// come from schema.sql; the tables whose names start with "__" are the server's own bookkeeping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Codecs.Binary;

namespace Nexus.Server
{
	/// <summary>
	/// A row's GUID is its rowid. Triggers give every change of a row the next number of
	/// __Nexus_Seq (__Nexus_Rows); __Nexus_Map keeps, per device and table, the LUID the device
	/// uses for a GUID and the change number of the row that the device holds.
	/// </summary>
	public class Store : IDisposable
	{
		private const int CodePage = 65001;

		private const string BOOKKEEPING =
			"CREATE TABLE IF NOT EXISTS __Nexus_Seq (N INTEGER NOT NULL);" +
			"INSERT INTO __Nexus_Seq (N) SELECT 0 WHERE NOT EXISTS (SELECT 1 FROM __Nexus_Seq);" +
			"CREATE TABLE IF NOT EXISTS __Nexus_Rows (TableName TEXT NOT NULL, GUID INTEGER NOT NULL, Seq INTEGER NOT NULL, Deleted INTEGER NOT NULL, PRIMARY KEY (TableName, GUID));" +
			"CREATE TABLE IF NOT EXISTS __Nexus_Map (DeviceID TEXT NOT NULL, TableName TEXT NOT NULL, GUID INTEGER NOT NULL, LUID INTEGER NOT NULL, Seq INTEGER NOT NULL, PRIMARY KEY (DeviceID, TableName, GUID));";

		private readonly SqliteConnection m_oConn;

		public Store(string strDbFile, string strSchemaFile)
		{
			bool bNew = !File.Exists(strDbFile);
			m_oConn = new SqliteConnection("Data Source=" + strDbFile + ";Version=3");
			m_oConn.Open();
			try
			{
				if (bNew)
					Execute(File.ReadAllText(strSchemaFile));
				Execute(BOOKKEEPING);
				foreach (string strTable in Tables())
				{
					Execute(Trigger(strTable, "INSERT", "new", 0) + Trigger(strTable, "UPDATE", "new", 0) + Trigger(strTable, "DELETE", "old", 1));
					// rows that came without the triggers (schema.sql, or an older database)
					Execute("INSERT OR IGNORE INTO __Nexus_Rows (TableName, GUID, Seq, Deleted) SELECT @p0, rowid, (SELECT N FROM __Nexus_Seq), 0 FROM " + Quote(strTable), strTable);
				}
			}
			catch (Exception)
			{
				m_oConn.Dispose();
				if (bNew)
					File.Delete(strDbFile);
				throw;
			}
		}

		private static string Trigger(string strTable, string strEvent, string strRow, int iDeleted)
		{
			return "CREATE TRIGGER IF NOT EXISTS " + Quote("__Nexus_" + strEvent + "_" + strTable) + " AFTER " + strEvent + " ON " + Quote(strTable) +
				" BEGIN UPDATE __Nexus_Seq SET N = N + 1;" +
				" INSERT OR REPLACE INTO __Nexus_Rows (TableName, GUID, Seq, Deleted) VALUES ('" + strTable.Replace("'", "''") + "', " + strRow + ".rowid, (SELECT N FROM __Nexus_Seq), " + iDeleted + "); END;";
		}

		/// <summary>
		/// The application tables, in the order they were created.
		/// </summary>
		public List<string> Tables()
		{
			List<string> tables = new List<string>();
			using (SqliteCommand cmd = Command("SELECT name FROM sqlite_master WHERE type = 'table' AND substr(name, 1, 2) <> '__' AND substr(name, 1, 7) <> 'sqlite_' ORDER BY rowid"))
			using (SqliteDataReader r = cmd.ExecuteReader())
				while (r.Read())
					tables.Add(r.GetString(0));
			return tables;
		}

		public bool IsTable(string strTable)
		{
			return strTable != null && Tables().Contains(strTable);
		}

		/// <summary>
		/// Name and SQLite type of each column, in column order.
		/// </summary>
		public List<string[]> Columns(string strTable)
		{
			List<string[]> cols = new List<string[]>();
			using (SqliteCommand cmd = Command("PRAGMA table_info(" + Quote(strTable) + ")"))
			using (SqliteDataReader r = cmd.ExecuteReader())
				while (r.Read())
					cols.Add(new string[] { Convert.ToString(r["name"]), Convert.ToString(r["type"]) });
			return cols;
		}

		/// <summary>
		/// The device got everything anew (a first sync): what it held before is gone.
		/// </summary>
		public void Forget(string strDevice)
		{
			Execute("DELETE FROM __Nexus_Map WHERE DeviceID = @p0", strDevice);
		}

		/// <summary>
		/// Rows for a Get: every row (bAll), or the rows the device lacks or that changed since it got
		/// them, and a Delete for each row it holds that is gone from the server. Rows the device
		/// already holds count as received; a new row's change number waits in pending for its LUID.
		/// </summary>
		public ArrayList Rows(string strDevice, string strTable, bool bAll, Dictionary<string, long> pending)
		{
			List<string[]> cols = Columns(strTable);
			StringBuilder sb = new StringBuilder("SELECT t.rowid, m.LUID, COALESCE(r.Seq, 0)");
			foreach (string[] col in cols)
				sb.Append(", t.").Append(Quote(col[0]));
			sb.Append(" FROM ").Append(Quote(strTable)).Append(" t");
			sb.Append(" LEFT JOIN __Nexus_Rows r ON r.TableName = @p0 AND r.GUID = t.rowid");
			sb.Append(" LEFT JOIN __Nexus_Map m ON m.DeviceID = @p1 AND m.TableName = @p0 AND m.GUID = t.rowid");
			if (!bAll)
				sb.Append(" WHERE m.LUID IS NULL OR COALESCE(r.Seq, 0) > m.Seq");
			sb.Append(" ORDER BY t.rowid");

			ArrayList items = new ArrayList();
			List<long[]> received = new List<long[]>();
			using (SqliteCommand cmd = Command(sb.ToString(), strTable, strDevice))
			using (SqliteDataReader r = cmd.ExecuteReader())
			{
				while (r.Read())
				{
					int iGuid = Convert.ToInt32(r.GetValue(0));
					long lSeq = Convert.ToInt64(r.GetValue(2));
					object[] values = new object[cols.Count];
					for (int i = 0; i < values.Length; i++)
						values[i] = r.GetValue(3 + i);

					Meta m = new Meta();
					m.GUID = iGuid;
					m.Action = ReqClientAction.INSERT;
					if (r.IsDBNull(1))
						pending[Key(strTable, iGuid)] = lSeq;
					else
					{
						m.LUID = Convert.ToInt32(r.GetValue(1));
						if (!bAll)
							m.Action = ReqClientAction.UPDATE;
						received.Add(new long[] { iGuid, lSeq });
					}
					items.Add(new Item(m, new Data(RowToBytes(values))));
				}
			}
			foreach (long[] g in received)
				Execute("UPDATE __Nexus_Map SET Seq = @p3 WHERE DeviceID = @p1 AND TableName = @p0 AND GUID = @p2", strTable, strDevice, g[0], g[1]);

			if (!bAll)
			{
				List<long[]> gone = new List<long[]>();
				using (SqliteCommand cmd = Command("SELECT m.GUID, m.LUID FROM __Nexus_Map m JOIN __Nexus_Rows r ON r.TableName = m.TableName AND r.GUID = m.GUID WHERE m.DeviceID = @p1 AND m.TableName = @p0 AND r.Deleted = 1", strTable, strDevice))
				using (SqliteDataReader r = cmd.ExecuteReader())
					while (r.Read())
						gone.Add(new long[] { r.GetInt64(0), r.GetInt64(1) });
				foreach (long[] g in gone)
				{
					Meta m = new Meta();
					m.GUID = (int)g[0];
					m.LUID = (int)g[1];
					m.Action = ReqClientAction.DELETE;
					items.Add(new Item(m, null));
					Execute("DELETE FROM __Nexus_Map WHERE DeviceID = @p1 AND TableName = @p0 AND GUID = @p2", strTable, strDevice, g[0]);
				}
			}
			return items;
		}

		/// <summary>
		/// Applies a Put: items with an Action change the table through the device's LUID to GUID
		/// map; items without one tell the LUID the device gave a row it received. Returns a summary.
		/// </summary>
		public string Put(string strDevice, string strTable, Item[] items, Dictionary<string, long> pending)
		{
			List<string[]> cols = Columns(strTable);
			int nInserted = 0, nUpdated = 0, nDeleted = 0, nMapped = 0;
			Execute("BEGIN");
			try
			{
				foreach (Item item in items)
				{
					Meta m = item.Meta != null ? item.Meta : new Meta();
					if ((m.Action & (ReqClientAction.INSERT | ReqClientAction.UPDATE | ReqClientAction.DELETE)) == 0)
					{
						if (m.GUID == int.MinValue || m.LUID == int.MinValue)
							throw new InvalidDataException("an item without Action needs LUID and GUID");
						long lSeq;
						if (!pending.TryGetValue(Key(strTable, m.GUID), out lSeq))
							lSeq = SeqOf(strTable, m.GUID);
						Map(strDevice, strTable, m.GUID, m.LUID, lSeq);
						nMapped++;
						continue;
					}

					long lGuid = m.LUID == int.MinValue ? -1 : Scalar("SELECT GUID FROM __Nexus_Map WHERE DeviceID = @p0 AND TableName = @p1 AND LUID = @p2", -1, strDevice, strTable, m.LUID);
					if (lGuid < 0 && m.GUID != int.MinValue && Scalar("SELECT COUNT(*) FROM " + Quote(strTable) + " WHERE rowid = @p0", 0, m.GUID) > 0)
						lGuid = m.GUID;

					if ((m.Action & ReqClientAction.DELETE) != 0)
					{
						if (lGuid >= 0)
						{
							Execute("DELETE FROM " + Quote(strTable) + " WHERE rowid = @p0", lGuid);
							Execute("DELETE FROM __Nexus_Map WHERE DeviceID = @p0 AND TableName = @p1 AND GUID = @p2", strDevice, strTable, lGuid);
							nDeleted++;
						}
						continue;
					}

					if (item.Data == null)
						throw new InvalidDataException("a row to insert or update has no Data");
					object[] values = BytesToRow(item.Data.Value);
					if (values.Length != cols.Count)
						throw new InvalidDataException(string.Format("{0} has {1} columns, the row has {2} values", strTable, cols.Count, values.Length));

					if (lGuid >= 0 && Update(strTable, cols, lGuid, values) > 0)
						nUpdated++;
					else
					{
						lGuid = Scalar("SELECT MAX(COALESCE((SELECT MAX(rowid) FROM " + Quote(strTable) + "), 0), COALESCE((SELECT MAX(GUID) FROM __Nexus_Rows WHERE TableName = @p0), 0)) + 1", 1, strTable);
						Insert(strTable, cols, lGuid, values);
						nInserted++;
					}
					if (m.LUID != int.MinValue)
						Map(strDevice, strTable, lGuid, m.LUID, SeqOf(strTable, lGuid));
				}
				Execute("COMMIT");
			}
			catch (Exception)
			{
				Execute("ROLLBACK");
				throw;
			}
			return string.Format("{0} inserted, {1} updated, {2} deleted, {3} LUIDs kept", nInserted, nUpdated, nDeleted, nMapped);
		}

		private int Update(string strTable, List<string[]> cols, long lGuid, object[] values)
		{
			StringBuilder sb = new StringBuilder("UPDATE " + Quote(strTable) + " SET ");
			object[] args = new object[values.Length + 1];
			for (int i = 0; i < values.Length; i++)
			{
				sb.Append(i > 0 ? ", " : "").Append(Quote(cols[i][0])).Append(" = @p").Append(i);
				args[i] = values[i];
			}
			sb.Append(" WHERE rowid = @p").Append(values.Length);
			args[values.Length] = lGuid;
			return Execute(sb.ToString(), args);
		}

		private void Insert(string strTable, List<string[]> cols, long lGuid, object[] values)
		{
			StringBuilder names = new StringBuilder("rowid");
			StringBuilder parms = new StringBuilder("@p" + values.Length);
			object[] args = new object[values.Length + 1];
			for (int i = 0; i < values.Length; i++)
			{
				names.Append(", ").Append(Quote(cols[i][0]));
				parms.Append(", @p").Append(i);
				args[i] = values[i];
			}
			args[values.Length] = lGuid;
			Execute("INSERT INTO " + Quote(strTable) + " (" + names + ") VALUES (" + parms + ")", args);
		}

		private void Map(string strDevice, string strTable, long lGuid, long lLuid, long lSeq)
		{
			// a LUID names one row of the device's table
			Execute("DELETE FROM __Nexus_Map WHERE DeviceID = @p0 AND TableName = @p1 AND LUID = @p2 AND GUID <> @p3", strDevice, strTable, lLuid, lGuid);
			Execute("INSERT OR REPLACE INTO __Nexus_Map (DeviceID, TableName, GUID, LUID, Seq) VALUES (@p0, @p1, @p2, @p3, @p4)", strDevice, strTable, lGuid, lLuid, lSeq);
		}

		private long SeqOf(string strTable, long lGuid)
		{
			return Scalar("SELECT Seq FROM __Nexus_Rows WHERE TableName = @p0 AND GUID = @p1", 0, strTable, lGuid);
		}

		private static string Key(string strTable, long lGuid)
		{
			return strTable + "\n" + lGuid;
		}

		/// <summary>
		/// A row as it travels: one Item element holding a Data element per column.
		/// </summary>
		public static byte[] RowToBytes(object[] values)
		{
			Data[] data = new Data[values.Length];
			for (int i = 0; i < values.Length; i++)
				data[i] = ToData(values[i]);
			using (MemoryStream ms = new MemoryStream())
			{
				new DOMOperationImpl(CodePage).toStream(Constants.TAG_ITEM, data, ms);
				return ms.ToArray();
			}
		}

		public static object[] BytesToRow(byte[] abRow)
		{
			ArrayList values = new ArrayList();
			foreach (IElement e in new DOMOperationImpl(CodePage).toElement(abRow, Constants.TAG_ITEM).Children)
				values.Add(e.Value is char ? e.Value.ToString() : e.Value);
			return values.ToArray();
		}

		private static Data ToData(object v)
		{
			if (v == null || v is DBNull)
				return new Data((object)null);
			if (v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue)
				return new Data((object)(int)(long)v);
			if (v is int || v is short || v is byte)
				return new Data((object)Convert.ToInt32(v));
			if (v is bool)
				return new Data((object)((bool)v ? 1 : 0));
			if (v is byte[])
				return new Data((byte[])v);
			if (v is double || v is float)
				return new Data(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
			if (v is DateTime)
				return new Data(((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
			return new Data(Convert.ToString(v, CultureInfo.InvariantCulture));
		}

		private static string Quote(string strName)
		{
			return "\"" + strName.Replace("\"", "\"\"") + "\"";
		}

		private SqliteCommand Command(string strSql, params object[] args)
		{
			SqliteCommand cmd = new SqliteCommand(strSql, m_oConn);
			for (int i = 0; i < args.Length; i++)
				cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
			return cmd;
		}

		private int Execute(string strSql, params object[] args)
		{
			using (SqliteCommand cmd = Command(strSql, args))
				return cmd.ExecuteNonQuery();
		}

		private long Scalar(string strSql, long lDefault, params object[] args)
		{
			using (SqliteCommand cmd = Command(strSql, args))
			{
				object o = cmd.ExecuteScalar();
				return o == null || o is DBNull ? lDefault : Convert.ToInt64(o);
			}
		}

		public void Dispose()
		{
			m_oConn.Dispose();
		}
	}
}
