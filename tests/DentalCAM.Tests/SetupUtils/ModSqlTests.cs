/*
 * Tests modSQL against a new SQLite file for each test, created with a Tools table of two rows,
 * one of whose names contains an apostrophe. Query reads the whole table through fctGetDirectRS
 * into an array indexed [field, row]. The tests save rows by a text id or a numeric id, delete a
 * row, and replace the table through an ADODB connection, then read the table back through Query.
 * Dispose clears the SQLite connection pools before deleting the file, so that no pooled
 * connection still holds it.
 */
using System;
using System.IO;
using DentalCAMSetup.Utils.Modules;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DentalCAM.Tests.SetupUtils
{
    public class ModSqlTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own database file.
        /// </summary>
        private string db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        /// <summary>
        /// These are fields because modSQL's methods take them by ref.
        /// </summary>
        private string table = "Tools", pwd = "";

        public ModSqlTests()
        {
            Environment.SetEnvironmentVariable("public", Path.GetTempPath());
            using var cn = new SqliteConnection("Data Source=" + db);
            cn.Open();
            using var cmd = cn.CreateCommand();
            // Values are passed as parameters, so the apostrophe in "O'Brien" needs no escaping in
            // this setup.
            cmd.CommandText = "CREATE TABLE Tools (ID INTEGER PRIMARY KEY, Name TEXT, Diameter DOUBLE);"
                + "INSERT INTO Tools VALUES (1, $name1, $diameter1), (2, $name2, $diameter2);";
            cmd.Parameters.AddWithValue("$name1", "Bur");
            cmd.Parameters.AddWithValue("$diameter1", 1.5);
            cmd.Parameters.AddWithValue("$name2", "O'Brien");
            cmd.Parameters.AddWithValue("$diameter2", 2.0);
            cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            File.Delete(db);
        }

        private object[,] Query(string sql = "SELECT * FROM Tools")
        {
            object[,] data = null;
            Assert.True(modSQL.fctGetDirectRS(db, sql, ref data));
            return data;
        }

        [Fact]
        public void QueryFillsFieldByRowArray()
        {
            var data = Query();
            // Three fields by two rows: data[0, 1] is the second row's ID, and data[2, 0] is the
            // first row's diameter.
            Assert.Equal(new[] { 3, 2 }, new[] { data.GetLength(0), data.GetLength(1) });
            Assert.Equal(2, data[0, 1]);
            Assert.Equal("O'Brien", data[1, 1]);
            Assert.Equal(1.5, data[2, 0]);
        }

        [Fact]
        public void SaveByTextIdWithQuoteUpdatesThatRow()
        {
            string idField = "Name";
            var ds = new object[] { 2, "O'Brien", 3.5 };
            var skipId = false;
            // Saving with the Name value "O'Brien" must update that row in place: there are still
            // two rows, and its diameter is now 3.5.
            Assert.True(modSQL.fctSaveDataSet(db, ref table, ref pwd, ref idField, "O'Brien", ref ds, ref skipId));
            var data = Query();
            Assert.Equal(2, data.GetLength(1));
            Assert.Equal(3.5, data[2, 1]);
        }

        [Fact]
        public void SaveByIdReturnsTheNewId()
        {
            string idField = "ID";
            var ds = new object[] { null, "Drill", 0.8 };
            int newId = 0;
            // The ID is left null, so the new row gets 3, the next ID after the two seeded rows.
            Assert.True(modSQL.fctSaveIDDataSet(ref db, ref table, ref pwd, ref idField, "", ref ds, ref newId));
            Assert.Equal(3, newId);
            Assert.Equal("Drill", Query("SELECT * FROM Tools WHERE ID = 3")[1, 0]);
        }

        [Fact]
        public void DeleteRemovesTheRowOnce()
        {
            Assert.True(modSQL.fctDeleteDataSet(ref db, ref table, "", "ID", "1"));
            // The second delete finds no row and returns false.
            Assert.False(modSQL.fctDeleteDataSet(ref db, ref table, "", "ID", "1"));
            Assert.Equal(1, Query().GetLength(1));
        }

        [Fact]
        public void SaveRSReplacesTheTable()
        {
            ADODB.Connection cn = null;
            Assert.True(modSQL.fctGetDBconnection(db, ref cn));
            // One row in [field, row] layout: ID 7, name Mill, diameter 4.0. After saving, the
            // table must hold exactly this row.
            var rows = new object[,] { { 7 }, { "Mill" }, { 4.0 } };
            Assert.True(modSQL.fctSaveRS(ref cn, ref table, ref rows));
            modSQL.CloseCN(ref cn);
            Assert.Equal(rows, Query());
        }

        [Fact]
        public void SaveRSWithAValueOfTheWrongTypeKeepsTheTable()
        {
            ADODB.Connection cn = null;
            Assert.True(modSQL.fctGetDBconnection(db, ref cn));
            // A text in the Diameter field makes the save return false, and both original rows
            // must remain.
            var rows = new object[,] { { 7 }, { "Mill" }, { "wide" } };
            Assert.False(modSQL.fctSaveRS(ref cn, ref table, ref rows));
            modSQL.CloseCN(ref cn);
            var data = Query();
            Assert.Equal(2, data.GetLength(1));
            Assert.Equal("O'Brien", data[1, 1]);
        }

        [Fact]
        public void MissingFileGivesFalse()
        {
            object[,] data = null;
            // data stays null when the file does not exist.
            Assert.False(modSQL.fctGetDirectRS(db + ".missing", "SELECT * FROM Tools", ref data));
            Assert.Null(data);
        }
    }
}
