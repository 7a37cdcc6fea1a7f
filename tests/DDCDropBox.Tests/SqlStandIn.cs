using System;
using System.Data.SqlClient;
using System.Threading;

namespace DDCDropBox.Tests
{
    /// <summary>
    /// The SQL Server stand-in, with the SQL login that the profiles' settings name (the password
    /// is stored encrypted in them, as the platform stores it).
    /// </summary>
    public sealed class SqlStandIn : IDisposable
    {
        public const string EncryptedPassword = "91B5B5948750D444855494B7";
        readonly StandIn server;

        public SqlStandIn()
        {
            Host.Start();
            server = new StandIn("sqlserver_stub.py", "--data \"" + Host.NewFolder("sql") + "\" --user sa --password Sample-Pass1");
        }

        public string Server => "127.0.0.1," + server.Port;

        /// <summary>A profile's DBConnectionString: server, database, user, password, auth flag.</summary>
        public string Setting(string database)
        {
            return "<s>" + Server + "</s><d>" + database + "</d><u>sa</u><p>" + EncryptedPassword + "</p><a>0</a>";
        }

        public object Scalar(string database, string sql)
        {
            using (SqlConnection connection = new SqlConnection("Data Source=" + Server + ";Initial Catalog=" + database + ";User ID=sa;Password=Sample-Pass1"))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The central database as the platform has it before a profile runs; the connector's
        /// loader reads an open failure as "no database" until it is started again.
        /// </summary>
        public void CreateDatabase(string database)
        {
            Scalar("master", "CREATE DATABASE [" + database + "]");
        }

        /// <summary>Waits, as the platform does, for the background loader's next passes.</summary>
        public object WaitFor(string database, string sql, int tries = 60)
        {
            for (int i = 0; i < tries; i++)
            {
                object value = Scalar(database, sql);
                if (value != null && !(value is DBNull))
                    return value;
                Thread.Sleep(500);
            }
            return null;
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
