/*
 * Runs ODBC commands against two MySQL databases whose connections come from the base class.
 * DAL_RetrieveData_2 uses the second connection and every other method uses the first. Each method
 * takes an OdbcCommand built by the caller, attaches a new connection, runs the command, then
 * closes the connection and disposes the command. Reads fill a DataTable through an adapter and
 * writes use ExecuteNonQuery. The all-tables read first gets a list of table names, then selects
 * each table into one DataSet, and no connection is kept between calls.
 */
using System;
using System.Data;
using System.Data.Odbc;

namespace DatabaseConnection
{
    /// <summary>
    /// This handles server(odbc) connection for both biometrics server and hris server.
    /// It connects to the default MySQL Database (biometric_service) unless the
    /// other database is selected.
    /// </summary>
    public class DBConnection : DBHelper, IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// Selects other MySQL database to connect to other than the default(biometric_service)
        /// </summary>
        /// <param name="objCommand">SQL Parameters</param>
        /// <returns>returns the result based on the Specific SQL</returns>
        public DataTable DAL_RetrieveData_2(OdbcCommand objCommand) // ODBC Connection and Select Command
        {
            // Uses the second connection string; apart from that this method matches
            // DAL_RetrieveData.
            objCommand.Connection = GetODBCConnection_2();

            using (DataTable objDT = new DataTable())
            {
                using (OdbcDataAdapter objADP = new OdbcDataAdapter(objCommand))
                {
                    // Fill opens the closed connection itself and closes it again, so no explicit
                    // Open is needed here and the Close below does nothing harmful.
                    objADP.Fill(objDT);
                }

                objCommand.Connection.Close();
                // The caller's command is disposed here, so it must not be run again after this
                // call.
                objCommand.Dispose();
                objCommand = null;

                return objDT;
            }
        }

        public DataTable DAL_RetrieveData(OdbcCommand objCommand) // ODBC Connection and Select Command
        {
            objCommand.Connection = GetODBCConnection();

            using (DataTable objDT = new DataTable())
            {
                using (OdbcDataAdapter objADP = new OdbcDataAdapter(objCommand))
                {
                    objADP.Fill(objDT);
                }

                objCommand.Connection.Close();
                objCommand.Dispose();
                objCommand = null;

                return objDT;
            }
        }

        public bool DAL_ExecuteQuery(OdbcCommand objCommand) // ODBC Connection and Non Select Command
        {
           
            objCommand.Connection = GetODBCConnection();

            // GetODBCConnection returns a new connection each time, so it is closed and this Open
            // runs on every call.
            if (objCommand.Connection.State == ConnectionState.Closed)
            {
                objCommand.Connection.Open();
            }
            objCommand.ExecuteNonQuery();

            objCommand.Connection.Close();
            objCommand.Dispose();
            objCommand = null;
            // Returns true whenever the statement runs; a failure comes back as an exception from
            // ExecuteNonQuery, not as false.
            return true;
        }

        public bool DAL_TestConnection() // ODBC Connection
        {
            OdbcConnection objCon = GetODBCConnection();
            // Any exception from opening, such as an unreachable server or bad credentials, is
            // reported as false instead of being thrown.
            try
            {
                objCon.Open();
                objCon.Close();
                objCon.Dispose();
                objCon = null;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public int DAL_ExecuteAndRetrieveIDInserted(OdbcCommand objCommand) // ODBC Connection and Non Select Command
        {
            objCommand.Connection = GetODBCConnection();

            if (objCommand.Connection.State == ConnectionState.Closed)
            {
                objCommand.Connection.Open();
            }

            objCommand.ExecuteNonQuery();

            // The identity query reuses the same command and the still-open connection, because
            // the last inserted ID is tracked per connection; it must run before Close or it would
            // not see the insert.
            objCommand.CommandText = "SELECT @@IDENTITY";
            int intID = Convert.ToInt32(objCommand.ExecuteScalar());

            objCommand.Connection.Close();
            objCommand.Dispose();
            objCommand = null;

            return intID;
        }

        /// <summary>
        /// Gets the Count using SQL or SP
        /// </summary>
        /// <param name="objCommand"></param>
        /// <returns></returns>
        public int DAL_RetrieveDataCount(OdbcCommand objCommand) // ODBC Connection and Retrieve Count
        {
            objCommand.Connection = GetODBCConnection();

            if (objCommand.Connection.State == ConnectionState.Closed)
            {
                objCommand.Connection.Open();
            }

            // The scalar is the first column of the first row, so a COUNT(*) query that yields 42
            // returns 42.
            int intCount = Convert.ToInt32(objCommand.ExecuteScalar());

            objCommand.Connection.Close();
            objCommand.Dispose();
            objCommand = null;
            return intCount;
        }

        /// <summary>
        /// Retrieve all Tables at once
        /// </summary>
        /// <param name="objCommand"></param>
        /// <returns></returns>
        public DataSet DAL_RetrieveAllTables(OdbcCommand objCommand) // ODBC Connection and Select Command
        {
            // This connection is only used to read the connection string; DAL_RetrieveData below
            // attaches its own new connection to the command.
            objCommand.Connection = GetODBCConnection();
            DataSet ds = new DataSet();

            String SQLConnection = objCommand.Connection.ConnectionString;

            // This one connection serves all the per-table selects and is opened and closed once
            // for each table.
            OdbcConnection MySqlCon = new OdbcConnection(SQLConnection);
            // The command is expected to return table names in its first column, and
            // DAL_RetrieveData disposes it.
            DataTable dt = DAL_RetrieveData(objCommand);

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                String tableName = dt.Rows[i][0].ToString();
                // Backticks inside a name are doubled so the name stays quoted, e.g. a`b becomes
                // `a``b`.
                String Sql = "SELECT * FROM `" + tableName.Replace("`", "``") + "`";
                // Each result gets a DataTable named after its table; a repeated name makes Add
                // throw a duplicate-name exception.
                ds.Tables.Add(tableName);
                ds.AcceptChanges();
                OdbcCommand selectCommand = new OdbcCommand(Sql, MySqlCon);
                if (selectCommand.Connection.State == ConnectionState.Closed)
                {
                    selectCommand.Connection.Open();
                }
                
                using (OdbcDataAdapter da = new OdbcDataAdapter(selectCommand))
                {
                    da.Fill(ds.Tables[tableName]);
                }
                selectCommand.Connection.Close();
                selectCommand.Dispose();
                selectCommand = null;
                
            }
            MySqlCon.Dispose();
            dt.Dispose();
            return ds;
        }

        public void Dispose()
        {
			Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                }

                // Nothing is released here; the flag only records that Dispose has already run.
                disposed = true;
            }
        }
    }
}
