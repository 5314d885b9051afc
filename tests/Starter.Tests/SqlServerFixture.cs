/*
 * A shared fixture that starts a TDS server script under python3 on a free loopback port, with a
 * temporary data folder. The constructor returns only once the port accepts connections. Tests
 * then get per-database connection strings, create the Gnr tables from Gnr.sql, and run
 * parameterized statements. Dispose kills the server process and deletes the data folder. The
 * SqlServer collection definition shares one instance among every test class marked with that
 * collection.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Starter.Tests
{
    // Starts the SQL Server stand-in (stubs/SqlServer) on a free loopback port with a temporary data folder.
    public class SqlServerFixture : IDisposable
    {
        readonly Process server;
        readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly int port;

        public SqlServerFixture()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped so the
            // server process can bind to that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(data);
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tds_server.py");
            server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", script, port, data)) { UseShellExecute = false });
            // The loop polls every 100 ms until a connection succeeds. After 100 failures the
            // exception filter is false, so the SocketException escapes and the fixture fails to
            // construct.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string ConnectionString(string database)
        {
            // With Pooling=false, disposing a SqlConnection closes its session instead of
            // returning it to a pool.
            return string.Format("Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=sa;Password=stub;Pooling=false", port, database);
        }

        // Creates the Gnr tables in a database, batch by batch as sqlcmd runs Gnr.sql.
        public void CreateSchema(string database)
        {
            string script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gnr.sql"));
            // Splits on lines that hold only GO and skips batches that are blank after trimming,
            // such as the text after a final GO.
            foreach (string batch in Regex.Split(script, @"^GO\s*$", RegexOptions.Multiline))
                if (batch.Trim().Length > 0)
                    Exec(database, batch);
        }

        // Runs a statement whose values are the parameters @p0, @p1, ...
        public int Exec(string database, string sql, params object[] values)
        {
            using (var cnn = new SqlConnection(ConnectionString(database)))
            {
                cnn.Open();
                var cmd = new SqlCommand(sql, cnn);
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // The server is killed before its data folder is deleted.
            server.Kill();
            Directory.Delete(data, true);
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
