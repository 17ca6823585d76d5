/*
 * Exercises ExtendedEventsMonitor against an in-process TDS server stub that accepts one login.
 * The grouping test starts the monitor, opens two clients with their own workstation and
 * application names, and runs batches. It then polls snapshots until the grouped counts appear and
 * checks that stopping removes the event session. A wrong-password start must throw login error
 * 18456 and leave no session. A pure test checks how NormalizeQuery folds literals and whitespace.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using SqlPulse.Models;
using SqlPulse.Services;
using SqlServerStub;
using Xunit;

namespace SqlPulse.Tests
{
    public class ExtendedEventsMonitorTests
    {
        private const string Login = "pulse";
        private const string Password = "S3cret;pw";

        // Built as the connection dialog builds it: SQL authentication against tempdb.
        private static string ConnectionString(TdsServer server, string password = Password) => new DatabaseConnectionInfo
        {
            ServerName = "127.0.0.1," + server.Port,
            DatabaseName = "tempdb",
            UseWindowsAuth = false,
            Username = Login,
            Password = password
        }.ConnectionString;

        /// <summary>
        /// Overrides WorkstationID and ApplicationName on the shared connection string so each
        /// client shows up under the host and application the test picks; the caller owns and
        /// disposes the open connection.
        /// </summary>
        private static async Task<SqlConnection> OpenAsClientAsync(string connectionString, string host, string application)
        {
            var builder = new SqlConnectionStringBuilder(connectionString) { WorkstationID = host, ApplicationName = application };
            var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();
            return connection;
        }

        private static async Task RunAsync(SqlConnection connection, string sql)
        {
            using (var command = new SqlCommand(sql, connection))
                await command.ExecuteNonQueryAsync();
        }

        [Fact]
        public async Task MonitorGroupsObservedBatchesPerLoginHostAndApplication()
        {
            using var server = new TdsServer(0, Login, Password);
            string connectionString = ConnectionString(server);
            var monitor = new ExtendedEventsMonitor();
            await monitor.StartAsync(connectionString);
            Assert.True(monitor.IsRunning);

            using (SqlConnection billing = await OpenAsClientAsync(connectionString, "APP01", "Billing"))
            using (SqlConnection reports = await OpenAsClientAsync(connectionString, "RPT02", "Reports"))
            {
                await RunAsync(billing, "SELECT * FROM Orders WHERE Id = 5");
                await RunAsync(billing, "SELECT * FROM Orders WHERE Id = 99");
                await RunAsync(billing, "UPDATE Stock SET Qty = Qty - 1 WHERE Sku = N'A-1'");
                await RunAsync(reports, "SELECT COUNT(*) FROM Orders2024");

                // Re-reads the snapshot on every call so polling sees fresh state; SingleOrDefault
                // yields null while the group has not appeared and throws if two groups share the
                // key.
                LoginHostGroup Group(string host, string application) => monitor.GetSnapshot()
                    .SingleOrDefault(g => g.LoginName == Login && g.HostName == host && g.ApplicationName == application);

                // Events reach the monitor asynchronously, so the loop polls every 100 ms for up
                // to 20 seconds. On timeout the asserts below report which value never arrived.
                DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                // Short-circuit && means the second Billing lookup runs only after the ?. check
                // found the group with 3 queries, so it cannot be null there.
                while (!(Group("APP01", "Billing")?.TotalQueriesObserved == 3 && Group("APP01", "Billing").ActiveSessionCount == 1
                         && Group("RPT02", "Reports")?.ActiveSessionCount == 1) && DateTime.UtcNow < deadline)
                    await Task.Delay(100);

                LoginHostGroup billingGroup = Group("APP01", "Billing");
                Assert.NotNull(billingGroup);
                Assert.Equal(3, billingGroup.TotalQueriesObserved);
                Assert.Equal(1, billingGroup.ActiveSessionCount);
                Assert.NotNull(billingGroup.LastQueryUtc);
                // Id = 5 and Id = 99 normalize to one shape, giving a top entry with count 2,
                // while the test expects the raw text of the Id = 5 batch. The UPDATE is the other
                // entry, hence two TopQueries.
                QueryStat top = billingGroup.TopQueries.First();
                Assert.Equal(2, top.ExecutionCount);
                Assert.Equal("SELECT * FROM Orders WHERE Id = 5", top.QueryText);
                Assert.Equal(2, billingGroup.TopQueries.Count);

                LoginHostGroup reportsGroup = Group("RPT02", "Reports");
                Assert.Equal(1, reportsGroup.TotalQueriesObserved);
                Assert.Equal(1, reportsGroup.ActiveSessionCount);
            }

            // The client connections are already disposed here; the session must still exist until
            // StopAsync, which must remove it.
            Assert.True(server.HasEventSession("SqlPulse_XE"));
            await monitor.StopAsync();
            Assert.False(monitor.IsRunning);
            Assert.False(server.HasEventSession("SqlPulse_XE"));
        }

        [Fact]
        public async Task StartWithWrongPasswordThrowsAndDoesNotRun()
        {
            using var server = new TdsServer(0, Login, Password);
            var monitor = new ExtendedEventsMonitor();

            // 18456 is SQL Server's login-failed error number; the start must fail before any
            // event session is created.
            var error = await Assert.ThrowsAsync<SqlException>(() => monitor.StartAsync(ConnectionString(server, "wrong")));

            Assert.Equal(18456, error.Number);
            Assert.False(monitor.IsRunning);
            Assert.False(server.HasEventSession("SqlPulse_XE"));
        }

        [Fact]
        public void NormalizeQueryFoldsLiteralsIntoOneShape()
        {
            // Hex runs before numbers, so 0x1F goes whole instead of leaving "?x1F".
            Assert.Equal("SELECT * FROM t WHERE b = ? AND n = ?", ExtendedEventsMonitor.NormalizeQuery("SELECT * FROM t WHERE b = 0x1F AND n = -12.5"));
            // A doubled quote stays inside its literal, and the N prefix goes with it.
            Assert.Equal("WHERE name = '?' AND code = '?'", ExtendedEventsMonitor.NormalizeQuery("WHERE name = N'O''Brien' AND code = 'a1'"));
            // Digits inside a name are part of the name.
            Assert.Equal("SELECT * FROM Orders2024 WHERE Id = ?", ExtendedEventsMonitor.NormalizeQuery("SELECT * FROM Orders2024 WHERE Id = 7"));
            // Orders2024 and Orders2025 must stay distinct, proving digits inside identifiers are
            // never folded to a placeholder.
            Assert.NotEqual(ExtendedEventsMonitor.NormalizeQuery("SELECT * FROM Orders2024"), ExtendedEventsMonitor.NormalizeQuery("SELECT * FROM Orders2025"));
            // Whitespace runs fold to one space and the ends are trimmed.
            Assert.Equal("SELECT a FROM t", ExtendedEventsMonitor.NormalizeQuery("\r\n  SELECT\ta\n   FROM t  "));
        }
    }
}
