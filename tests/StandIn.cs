/*
 * Gives the database tests a fresh SQL Server-compatible server and helpers around it. StandIn is
 * an xUnit collection fixture: it is built once before the first test of the database collection
 * and disposed after the last. It runs a Python TDS server on its own temporary database file. Db
 * reaches that server through Functions.conString, opening a new connection for each statement.
 * Reset, Tick, Execute, Rows and Logged are what the tests combine, and because they share tables
 * and the Functions instance, tests using them belong in the collection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ralteNex.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/sqlserver) on port 1433 with a new database made from
    /// src/Schema.sql, for every test of the "database" collection.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps each run's database file apart from any other.
        /// </summary>
        readonly string database = Path.Combine(Path.GetTempPath(), "ralteNex-tests-" + Guid.NewGuid().ToString("N") + ".db");
        readonly Process server;

        public StandIn()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // This walks up from the test output folder to the first folder holding stubs. If none
            // does, GetDirectoryName returns null past the root and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            server = Process.Start(new ProcessStartInfo("python3", "\"" + root + "/stubs/sqlserver/tds_server.py\" --db \"" + database + "\" --schema \"" + root + "/src/Schema.sql\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // This blocks until the server prints its first line. Null means its output closed, so
            // it exited before printing.
            if (server.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("The SQL Server stand-in did not start: is port 1433 taken?");
        }

        public void Dispose()
        {
            // Each of the three steps must succeed in turn; if the kill throws, the database file
            // stays behind.
            server.Kill();
            server.WaitForExit();
            File.Delete(database);
        }
    }

    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<StandIn> { }

    /// <summary>Reads and writes the stand-in's tables, and runs the service's tick.</summary>
    static class Db
    {
        /// <summary>
        /// Reset deletes all rows from each of these tables in this order.
        /// </summary>
        static readonly string[] Tables = { "Contacts_Config", "Contacts_SrvDetails", "Modules_Notifications", "Users_Contacts", "user_master", "Users_Registered_Contacts", "MobilesConfig", "User_AllowList", "Contacts_Logs" };

        /// <summary>Empties every table and puts back the settings rows of a new install.</summary>
        public static void Reset()
        {
            Functions.getInstance().srvName = "ralteNex1";
            foreach (string table in Tables)
                Execute("delete from " + table);
            // LastIDRead and LastUserIDRead start at 0, so the first tick reads every upload.
            // autoSwitch is off, the maintenance limit is 10 minutes and the delay is 10000 ms.
            Execute("insert into Contacts_Config (srv_MsTimeDelay, srv_autoSwitch, srv_minutesToNotifyMaintenance, LastIDRead, LastUserIDRead) values (10000, @p0, 10, 0, 0)", false);
            // srv_dateProcessed is left null for this one ON, priority 1 row.
            Execute("insert into Contacts_SrvDetails (srv_name, srv_status, priority) values (@p0, @p1, 1)", "ralteNex1", "ON");
            // The contact tests build their expected numbers from these three values.
            Execute("insert into MobilesConfig (InternationalCode, AreaCode, MobileLength) values (961, 3, 6)");
        }

        /// <summary>Runs one timer tick of a new service, then stops it so its timer stays off.</summary>
        public static void Tick()
        {
            using (ralteNex service = new ralteNex())
            {
                // WorkProcess is called directly with a null sender and null args, as the timer
                // would call it, so the tick runs on the test thread.
                service.WorkProcess(null, null);
                // Stop comes after the tick so the service's timer doesn't fire later.
                service.Stop();
            }
        }

        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        public static int Execute(string sql, params object[] values)
        {
            using (SqlConnection con = new SqlConnection(Functions.getInstance().conString))
            using (SqlCommand cmd = Command(con, sql, values))
                return cmd.ExecuteNonQuery();
        }

        public static List<object[]> Rows(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection con = new SqlConnection(Functions.getInstance().conString))
            using (SqlCommand cmd = Command(con, sql, values))
            using (SqlDataReader dr = cmd.ExecuteReader())
                while (dr.Read())
                {
                    object[] row = new object[dr.FieldCount];
                    // GetValues copies the current row; database nulls arrive as DBNull.Value.
                    dr.GetValues(row);
                    rows.Add(row);
                }
            return rows;
        }

        /// <summary>The descriptions logged under eventName and eventType, oldest first.</summary>
        public static List<string> Logged(string eventName, string eventType)
        {
            return Rows("select description from Contacts_Logs where eventName = @p0 and eventType = @p1 order by id", eventName, eventType).Select(r => (string)r[0]).ToList();
        }

        static SqlCommand Command(SqlConnection con, string sql, object[] values)
        {
            con.Open();
            SqlCommand cmd = new SqlCommand(sql, con);
            // Values bind by position: the first to @p0, the next to @p1, and so on. AddWithValue
            // infers each SQL type from the .NET value.
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd;
        }
    }
}
