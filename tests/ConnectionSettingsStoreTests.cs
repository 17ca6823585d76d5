using System;
using System.IO;
using SqlPulse.Models;
using SqlPulse.Services;
using Xunit;

namespace SqlPulse.Tests
{
    public class ConnectionSettingsStoreTests : IDisposable
    {
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), "sqlpulse-tests-" + Guid.NewGuid().ToString("N"));

        // ApplicationData follows XDG_CONFIG_HOME here, and only when the folder exists. It is set
        // before the test method first touches the store, so the user's own file is left alone.
        public ConnectionSettingsStoreTests()
        {
            Directory.CreateDirectory(_configHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        public void Dispose() => Directory.Delete(_configHome, true);

        [Fact]
        public void SaveThenLoadRoundTripsAndDamagedFileLoadsAsNull()
        {
            ConnectionSettingsStore.Save(new ConnectionSettings { ServerName = "db01\\SQLEXPRESS", UseWindowsAuth = false, Username = "sa" });
            ConnectionSettings loaded = ConnectionSettingsStore.Load();
            Assert.Equal("db01\\SQLEXPRESS", loaded.ServerName);
            Assert.False(loaded.UseWindowsAuth);
            Assert.Equal("sa", loaded.Username);

            File.WriteAllText(Path.Combine(_configHome, "SqlPulse", "lastConnection.xml"), "<ConnectionSettings><Serv");
            Assert.Null(ConnectionSettingsStore.Load());
        }
    }
}
