/*
 * Holds the server, database and credentials picked in the connection dialog and turns them into a
 * SqlClient connection string, which is rebuilt from the current property values on every read.
 */
using System.Data.SqlClient;

namespace SqlPulse.Models
{
    // What the connection dialog hands back: the chosen server and credentials.
    public class DatabaseConnectionInfo
    {
        public string ServerName { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        public bool UseWindowsAuth { get; set; } = true;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        public string ConnectionString
        {
            get
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = ServerName,
                    InitialCatalog = DatabaseName,
                    IntegratedSecurity = UseWindowsAuth
                };
                // Credentials go into the string only for SQL authentication; with Windows
                // authentication Integrated Security is set and any Username or Password is left
                // out.
                if (!UseWindowsAuth)
                {
                    builder.UserID = Username;
                    builder.Password = Password;
                }
                return builder.ConnectionString;
            }
        }
    }
}
