/*
 * Builds ODBC connection strings for two MySQL databases and hands out new, unopened
 * OdbcConnection objects for each. The server hosts are read from the appSettings keys server and
 * server_2 when the object is created, while database, user, password and port are fixed fields.
 * Callers own each returned connection and must open and close it.
 */
using System;
using System.Data.Odbc;
using System.Data.SqlClient;

namespace DatabaseConnection
{
	public class DBHelper : IDisposable
	{

		/// <summary>
		/// If the key is missing, the value is null and the connection string gets an empty Server
		/// entry.
		/// </summary>
		private string _server = System.Configuration.ConfigurationManager.AppSettings["server"];
		private string _database = "biometric_service";
		private string _username = "bio_user";
		private string _password = "<password>";
		private int _port = 3306;
		private string _server_2 = System.Configuration.ConfigurationManager.AppSettings["server_2"];
		private string _database_2 = "timemanagement";
		private string _username_2 = "hr_user";
		private string _password_2 = "<password_2>";
		private int _port_2 = 3306;

		private bool disposed = false;

		protected OdbcConnection GetODBCConnection() // ODBC Connection
		{
			// Each call builds a new connection, so no connection is shared between calls.
			return new OdbcConnection(GetConnectionString());
		}

		private string GetConnectionString() // ODBC Connection String - LOGGING
		{
			return "DRIVER={MySQL ODBC 3.51 Driver};Server=" + _server + ";" +
				"Port=" + _port + ";" +
				"Database=" + _database + ";" +
				"UID=" + _username + ";" +
				"Password=" + _password + ";" + "Option=3;";
		}

		protected OdbcConnection GetODBCConnection_2() // ODBC Connection
		{
			return new OdbcConnection(GetConnectionString_2());
		}

		private string GetConnectionString_2() // ODBC Connection String - HRIS
		{
			return "DRIVER={MySQL ODBC 3.51 Driver};Server=" + _server_2 + ";" +
				"Port=" + _port_2 + ";" +
				"Database=" + _database_2 + ";" +
				"UID=" + _username_2 + ";" +
				"Password=" + _password_2 + ";" + "Option=3;";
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

				// There is nothing to release; the flag only makes repeat calls do nothing.
				disposed = true;
			}
		}
	}
}
