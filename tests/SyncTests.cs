/*
 * Checks the table copy helpers on live MySQL. Rows are read into string dictionaries, with
 * markers for nulls and binary data, then written to a second database by update or insert and
 * read back for comparison. A second test checks how comma-separated key fields and values become
 * a WHERE clause, how one column's values are listed, and how e-mail addresses are found by id.
 */
using System.Collections.Generic;
using System.Linq;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Xunit;

namespace Backend.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Holds one column of each kind the reader must turn into text, including a blob,
        /// datetimes, a tinyint and nullable columns.
        /// </summary>
        private const string TableSql = "CREATE TABLE IF NOT EXISTS sync_sample (id INT NOT NULL PRIMARY KEY, name VARCHAR(50), photo BLOB, created DATETIME, active TINYINT(1), note VARCHAR(50), modified DATETIME)";

        [Fact]
        public void RowsAreCopiedToASecondDatabase()
        {
            using (MySqlConnection objSource = TestDb.Open())
            using (MySqlConnection objTarget = TestDb.Open("syncdb"))
            {
                // Both tables are created and emptied so each run starts from the same rows.
                foreach (MySqlConnection objConnection in new[] { objSource, objTarget })
                {
                    new MySqlCommand(TableSql, objConnection).ExecuteNonQuery();
                    new MySqlCommand("DELETE FROM sync_sample", objConnection).ExecuteNonQuery();
                }
                // Row 1 fills the blob and dates and leaves note null; row 2 leaves photo and both
                // dates null, so every marker appears.
                MySqlCommand objInsert = new MySqlCommand("INSERT INTO sync_sample VALUES (1, 'Ann', @photo, '2024-02-03 04:05:06', 1, NULL, '2024-02-03 04:05:06'), (2, 'Bob', NULL, NULL, 0, 'x', NULL)", objSource);
                objInsert.Parameters.AddWithValue("@photo", new byte[] { 0, 1, 254 });
                objInsert.ExecuteNonQuery();
                // Row 2 already exists in the target, so the copy must update it while row 1 is
                // inserted.
                new MySqlCommand("INSERT INTO sync_sample (id, name, active) VALUES (2, 'Old Bob', 1)", objTarget).ExecuteNonQuery();

                DBTable objTable = SyncFunctions.fnGetTableAndData("sync_sample", "", "", objSource, strKeyReferenceField: "id");
                Assert.Equal(2, objTable.lstRows.Count);
                Dictionary<string, string> dicAnn = objTable.lstRows.Single(r => r.rowData["id"] == "1").rowData;
                // The three bytes come back as text behind a *BYTEARRAY* prefix, the datetime as
                // yyyy-MM-dd HH:mm:ss and SQL NULL as *MARKNULL*.
                Assert.Equal("*BYTEARRAY*AAH+", dicAnn["photo"]);
                Assert.Equal("2024-02-03 04:05:06", dicAnn["created"]);
                Assert.Equal("1", dicAnn["active"]);
                Assert.Equal("*MARKNULL*", dicAnn["note"]);

                foreach (DBRow objRow in objTable.lstRows)
                    SyncFunctions.fnUpdateOrInsertRow(objRow, objTarget, objTable);

                DBTable objCopied = SyncFunctions.fnGetTableAndData("sync_sample", "", "", objTarget, strKeyReferenceField: "id");
                Assert.Equal(2, objCopied.lstRows.Count);
                // Whole dictionaries are compared, markers included, so a null, blob or date lost
                // in the round trip fails here.
                foreach (DBRow objRow in objTable.lstRows)
                    Assert.Equal(objRow.rowData, objCopied.lstRows.Single(r => r.rowData["id"] == objRow.rowData["id"]).rowData);

                // Without key reference fields, only the row read by its key is updated.
                new MySqlCommand("UPDATE sync_sample SET name='Bobby' WHERE id=2", objSource).ExecuteNonQuery();
                // Reads only id 2 by key and copies it; Ann's target row must stay unchanged.
                DBTable objBob = SyncFunctions.fnGetTableAndData("sync_sample", "id", "2", objSource);
                SyncFunctions.fnUpdateOrInsertRow(objBob.lstRows.Single(), objTarget, objBob);
                Assert.Equal(new[] { "Ann", "Bobby" }, SyncFunctions.fnGetTableAndData("sync_sample", "", "", objTarget).lstRows.OrderBy(r => r.rowData["id"]).Select(r => r.rowData["name"]));
            }
        }

        [Fact]
        public void KeyedReadsSelectTheMatchingRows()
        {
            using (MySqlConnection objConnection = TestDb.Open())
            {
                new MySqlCommand(TableSql, objConnection).ExecuteNonQuery();
                new MySqlCommand("DELETE FROM sync_sample", objConnection).ExecuteNonQuery();
                new MySqlCommand("INSERT INTO sync_sample (id, name, active) VALUES (1, 'Ann', 1), (2, 'Bob', 0), (3, 'Carl', 1)", objConnection).ExecuteNonQuery();

                // Field and value lists pair up by position and are joined with AND unless a
                // joiner such as OR is passed, as in the call below.
                DBTable objTable = SyncFunctions.fnGetTableAndData("sync_sample", "active,name", "1,Carl", objConnection, strKeyReferenceField: "id");
                Assert.Equal("3", objTable.lstRows.Single().rowData["id"]);
                Assert.Contains("WHERE (`active`='1' AND `name`='Carl')", objTable.strUpdateQuery);
                Assert.Equal(2, SyncFunctions.fnGetTableAndData("sync_sample", "name,name", "Ann,Bob", objConnection, "OR").lstRows.Count);

                // Returns the id of each row whose active is 1; with the final true each value
                // comes wrapped in single quotes.
                Assert.Equal(new List<string> { "'1'", "'3'" }, SyncFunctions.fnGetSingleFieldValues(objConnection, "active", "1", "id", "sync_sample", true));
                Assert.Equal(3, SyncFunctions.fnGetSingleFieldValues(objConnection, "", "", "id", "sync_sample").Count);

                // keysdata is not created here, so earlier rows with this e-mail domain are
                // removed first.
                new MySqlCommand("DELETE FROM keysdata WHERE email LIKE '%@sync.example'", objConnection).ExecuteNonQuery();
                MySqlCommand objInsert = new MySqlCommand("INSERT INTO keysdata (email) VALUES ('a@sync.example')", objConnection);
                objInsert.ExecuteNonQuery();
                long nFirst = objInsert.LastInsertedId;
                objInsert = new MySqlCommand("INSERT INTO keysdata (email) VALUES ('b@sync.example')", objConnection);
                objInsert.ExecuteNonQuery();
                // One id is quoted and one is not, and both are found.
                List<string> lstEmails = SyncFunctions.fnGetEmailAddresses(objConnection, new List<string> { "'" + nFirst + "'", objInsert.LastInsertedId.ToString() });
                Assert.Equal(new[] { "a@sync.example", "b@sync.example" }, lstEmails.OrderBy(e => e));
            }
        }
    }
}
