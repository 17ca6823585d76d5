using System;

namespace SqlPulse.ViewModels
{
    // Small DTO representing a SQL Server instance discovered on the network.
    public class SqlServerInstance
    {
        // Bare server name without the optional \instance suffix.
        public string ServerName { get; set; } = string.Empty;

        // Instance name (empty for the default instance).
        public string InstanceName { get; set; } = string.Empty;

        // Instance version.
        public string Version { get; set; } = string.Empty;

        // Whether the instance runs on a failover cluster.
        public bool IsClustered { get; set; }

        // Human-readable form shown in the UI.
        public string DisplayName =>
            string.IsNullOrEmpty(InstanceName) || InstanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                ? ServerName
                : $"{ServerName}\\{InstanceName}";
    }
}
