using System.Data;
using System.Data.Odbc;
using DatabaseConnection;
using Xunit;

// The tests share one database: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Reaches both databases through the service's own connection settings (DBHelper).
    /// </summary>
    class Db : DBHelper
    {
        public static void Execute(string sql)
        {
            new DBConnection().DAL_ExecuteQuery(new OdbcCommand(sql));
        }

        public static DataTable Query(string sql)
        {
            return new DBConnection().DAL_RetrieveData(new OdbcCommand(sql));
        }

        public static void ExecuteHris(string sql)
        {
            // The users table is reached through GetODBCConnection_2, not through DBConnection.
            using (OdbcConnection con = new Db().GetODBCConnection_2())
            {
                con.Open();
                new OdbcCommand(sql, con).ExecuteNonQuery();
            }
        }

        public static bool Logged(string action)
        {
            // Doubling each apostrophe keeps a quote inside the action text from ending the
            // DataTable.Select string literal.
            return Query("SELECT * FROM biometric_act_logs").Select("action_done = '" + action.Replace("'", "''") + "'").Length > 0;
        }
    }
}
