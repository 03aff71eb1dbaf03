/*
 * Exercises the SQLite helper that tracks row changes for sync. Each test gets its own new
 * database. Rows are passed in as an encoded Item element with one Data child per column, and
 * Values decodes them back. Writes made through SqlHelper itself leave no change record. Writes
 * from a separate SqliteConnection are reported with their action until ExecuteCommit clears them.
 */
using System;
using System.IO;
using System.Linq;
using Fenrovo.Nexus;
using Mono.Data.Sqlite;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Codecs.Binary;
using Xunit;

namespace Nexus.Tests
{
    public class SqlHelperTests
    {
        static string NewDatabase()
        {
            // The path lies under a new GUID-named folder, so every call yields a distinct
            // database file.
            string cs = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/Data.db");
            SqlHelper.CreateDatabase(cs);
            return cs;
        }

        static byte[] Row(params object[] values)
        {
            var ms = new MemoryStream();
            // Each value becomes one Data child of an Item element, in column order. A null value
            // gives a Data holding null.
            new DOMOperationImpl(65001).toStream("Item", values.Select(v => new Data(v)).ToArray(), ms);
            return ms.ToArray();
        }

        static object[] Values(Item item)
        {
            // Reverses Row: decodes the item's bytes and returns the value of each child element
            // in order.
            return new DOMOperationImpl(65001).toElement(item.Data.Value, "Item").Children.Cast<IElement>().Select(e => e.Value).ToArray();
        }

        static Item Column(string name, string type)
        {
            // A column definition travels as name and type in Meta and carries no Data.
            return new Item(new Meta { Name = name, Type = type }, null);
        }

        [Fact]
        public void OwnWritesLeaveNoMarkAndTheDevicesChangesAreTracked()
        {
            string cs = NewDatabase();
            using (var sql = new SqlHelper(cs))
            using (var app = new SqliteConnection(cs))
            {
                sql.CreateTable("Orders", new[] { Column("Customer", "TEXT"), Column("Amount", "INTEGER") });
                int a = sql.ExecuteInsert("Orders", Row("Ann", 5));
                int b = sql.ExecuteInsert("Orders", Row("Bob", null));
                int d = sql.ExecuteInsert("Orders", Row("Dan", 1));
                Assert.Equal(1, sql.ExecuteUpdate("Orders", Row("Ann", 6), a));
                // Updating an unknown rowid affects zero rows.
                Assert.Equal(0, sql.ExecuteUpdate("Orders", Row("Nobody", 1), 999));
                sql.ExecuteDelete("Orders", d);
                // Inserts, updates and deletes done through the helper leave the changes-only
                // select empty.
                Assert.Empty(sql.ExecuteSelect("Orders", true));

                // the mobile application writes the same file through a connection of its own
                app.Open();
                var cmd = app.CreateCommand();
                // Row a is updated, a new row is inserted and row b is deleted. The trailing
                // SELECT returns the new row's rowid as the scalar.
                cmd.CommandText = "UPDATE Orders SET Amount = 7 WHERE rowid = " + a + "; INSERT INTO Orders VALUES ('Cid', 3); DELETE FROM Orders WHERE rowid = " + b
                    + "; SELECT rowid FROM Orders WHERE Customer = 'Cid'";
                int c = Convert.ToInt32(cmd.ExecuteScalar());

                var changed = sql.ExecuteSelect("Orders", true);
                // Each LUID must be reported with the action the other connection took: a updated,
                // b deleted, c inserted.
                Assert.Equal(new[] { ReqClientAction.UPDATE, ReqClientAction.DELETE, ReqClientAction.INSERT },
                    new[] { a, b, c }.Select(l => changed.Single(i => i.Meta.LUID == l).Meta.Action).ToArray());
                Assert.Equal(new object[] { "Ann", 7 }, Values(changed.Single(i => i.Meta.LUID == a)));
                // A deleted row is reported without data.
                Assert.Null(changed.Single(i => i.Meta.LUID == b).Data);

                var all = sql.ExecuteSelect("Orders", false);
                // The full select lists only live rows: b and d are gone, leaving a then c.
                Assert.Equal(new[] { a, c }, all.Select(i => i.Meta.LUID).ToArray());

                // Committing the table clears its change records.
                sql.ExecuteCommit("Orders");
                Assert.Empty(sql.ExecuteSelect("Orders", true));
            }
        }

        [Fact]
        public void ARolledBackTransactionLeavesNothing()
        {
            using (var sql = new SqlHelper(NewDatabase()))
            {
                sql.CreateTable("T", new[] { Column("V", "TEXT") });
                sql.BeginTransaction();
                sql.ExecuteInsert("T", Row("x"));
                sql.RollbackTransaction();
                // After rollback, neither the inserted row nor a change record for it remains.
                Assert.Empty(sql.ExecuteSelect("T", false));
                Assert.Empty(sql.ExecuteSelect("T", true));
            }
        }

        [Fact]
        public void NexusDataIsReadBackAfterItIsFinalized()
        {
            string cs = NewDatabase();
            // The app setting must be set before initialization. The test then expects the first
            // column to read back as the app file name.
            ClientSettings.CurrentSettings.MobileApp = "Hermes";
            var lastSync = new DateTime(2026, 12, 1, 8, 30, 0);
            using (var sql = new SqlHelper(cs))
            {
                sql.ExecuteNexusDataInitialization();
                Assert.True(sql.ExistsNexusDataTable());
                sql.ExecuteNexusDataSetFinalized("3.2", lastSync);
            }
            // A fresh helper on the same file shows the finalized data outlived the first helper's
            // disposal.
            using (var sql = new SqlHelper(cs))
            using (SqliteCommand command = sql.SelectFromNexusDataCommand())
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("hermes.apk", reader.GetString(0));
                Assert.Equal("3.2", reader.GetString(1));
                // The time is stored as text and must parse back to exactly the value written.
                Assert.Equal(lastSync, DateTime.Parse(reader.GetString(2)));
            }
        }
    }
}
