namespace SqlPulse.Models
{
    // The remembered connection, stored as XML by ConnectionSettingsStore.
    public class ConnectionSettings
    {
        public string ServerName { get; set; } = string.Empty;
        public bool UseWindowsAuth { get; set; } = true;
        public string Username { get; set; } = string.Empty;

        // DPAPI-protected, Base64 encoded (see ConnectionSettingsStore.ProtectPassword).
        public string ProtectedPassword { get; set; } = string.Empty;
    }
}
