/*
 * Checks DBConnection against the live database. The log table is emptied, the connection is
 * tested, one row is inserted through an ODBC parameter and read back by the id the helper
 * returns, and a second row is inserted directly. The test then checks the row count and compares
 * the DataSet built from SHOW TABLES with a direct listing of the tables.
 */
using System.Data;
using System.Data.Odbc;
using System.Linq;
using DatabaseConnection;
using Xunit;

namespace Tests
{
    public class DatabaseConnectionTests
    {
        [Fact]
        public void DBConnection_inserts_counts_and_retrieves_every_table()
        {
            // Emptied first so the count below is exactly 2: the parameterized insert plus the
            // direct one.
            Db.Execute("DELETE FROM biometric_act_logs");
            using (DBConnection db = new DBConnection())
            {
                Assert.True(db.DAL_TestConnection());

                OdbcCommand insert = new OdbcCommand("INSERT biometric_act_logs VALUES (null,?,NOW())");
                insert.Parameters.Add("action_done", OdbcType.VarChar).Value = "Hello";
                // The returned id is used to find the row, so it has to be the auto-increment key
                // of this insert.
                int id = db.DAL_ExecuteAndRetrieveIDInserted(insert);
                Assert.Equal("Hello", Db.Query("SELECT action_done FROM biometric_act_logs WHERE id = " + id).Rows[0][0]);
                Db.Execute("INSERT biometric_act_logs VALUES (null,'World',NOW())");
                Assert.Equal(2, db.DAL_RetrieveDataCount(new OdbcCommand("SELECT COUNT(*) FROM biometric_act_logs")));

                DataSet tables = db.DAL_RetrieveAllTables(new OdbcCommand("SHOW TABLES"));
                string[] listed = Db.Query("SHOW TABLES").Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
                // One DataTable per table is expected, named after it and in the same order that
                // SHOW TABLES gives.
                Assert.Equal(listed, tables.Tables.Cast<DataTable>().Select(t => t.TableName).ToArray());
                Assert.Equal(2, tables.Tables["biometric_act_logs"].Rows.Count);
            }
        }
    }
}
