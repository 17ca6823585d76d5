using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using SqlPulse.Models;
using SqlPulse.Services;
using SqlPulse.Views;

namespace SqlPulse.ViewModels
{
    // ViewModel for the connection dialog: server browse, test connection, ok, cancel.
    public class ConnectionDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Test and OK both always target this database, whatever the remembered settings hold.
        /// </summary>
        private const string FixedDatabaseName = "tempdb";

        private Action _closeAction;
        private CancellationTokenSource _testCts;
        private bool? _testSuccess;

        // Caller should set this to close the dialog window.
        public void SetCloseAction(Action close) => _closeAction = close;

        // Caller can preload the password from a remembered ProtectedPassword.
        public void SetPassword(string password) => _password = password;

        // Optional loads the previously used connection so the dialog comes back pre-populated.
        // A non-null initialServer overrides the remembered server name (used by "Change Server...").
        public void Initialize(string initialServer)
        {
            // An explicit server skips the stored settings entirely, so auth mode and username
            // keep their defaults (Windows auth, empty user).
            if (!string.IsNullOrWhiteSpace(initialServer))
            {
                ServerName = initialServer;
            }
            else
            {
                var settings = ConnectionSettingsStore.Load();
                if (settings != null)
                {
                    ServerName = settings.ServerName;
                    UseWindowsAuth = settings.UseWindowsAuth;
                    Username = settings.Username;
                    if (!settings.UseWindowsAuth && !string.IsNullOrEmpty(settings.ProtectedPassword))
                    {
                        // LoadedPassword only seeds the password box. It does not set _password;
                        // the password reaches Result only through SetPassword.
                        LoadedPassword = ConnectionSettingsStore.UnprotectPassword(settings.ProtectedPassword);
                    }
                }
            }
            // Keep a remembered/current server in the dropdown even before it's discovered.
            if (!string.IsNullOrWhiteSpace(ServerName))
            {
                // Added so the current server appears in the dropdown before any browse.
                AvailableServers.Add(ServerName);
            }
        }

        private string _serverName = string.Empty;
        public string ServerName
        {
            get => _serverName;
            set => SetField(ref _serverName, value);
        }

        private bool _useWindowsAuth = true;
        public bool UseWindowsAuth
        {
            get => _useWindowsAuth;
            set
            {
                if (SetField(ref _useWindowsAuth, value))
                {
                    // Both are computed from _useWindowsAuth, so they must be raised whenever it
                    // changes.
                    OnPropertyChanged(nameof(UseSqlAuth));
                    OnPropertyChanged(nameof(ShowCredentials));
                }
            }
        }

        // Two-way counterpart of UseWindowsAuth for the SQL Authentication option.
        public bool UseSqlAuth
        {
            get => !_useWindowsAuth;
            set => UseWindowsAuth = !value;
        }

        // Credentials panel visibility — shown only for SQL Server authentication.
        public Visibility ShowCredentials => _useWindowsAuth ? Visibility.Collapsed : Visibility.Visible;

        private string _username = string.Empty;
        public string Username
        {
            get => _username;
            set => SetField(ref _username, value);
        }

        // Current password supplied back to the caller when Result is built.
        private string _password = string.Empty;

        // Used to seed the password box when the dialog opens with a remember previous connection.
        public string LoadedPassword { get; private set; } = string.Empty;

        private string _testStatus = string.Empty;
        public string TestStatus
        {
            get => _testStatus;
            set => SetField(ref _testStatus, value);
        }

        public bool? TestSuccess
        {
            get => _testSuccess;
            set
            {
                if (SetField(ref _testSuccess, value))
                {
                    OnPropertyChanged(nameof(TestStatusColor));
                }
            }
        }

        /// <summary>
        /// Gray covers both an in-progress test and a cleared status (null).
        /// </summary>
        public Brush TestStatusColor => _testSuccess == true
            ? Brushes.DarkGreen
            : (_testSuccess == false ? Brushes.Crimson : Brushes.Gray);

        // Servers offered in the dropdown.
        public ObservableCollection<string> AvailableServers { get; } = new ObservableCollection<string>();

        public DatabaseConnectionInfo Result { get; private set; }

        public RelayCommand BrowseServersCommand { get; }
        public RelayCommand TestConnectionCommand { get; }
        public RelayCommand OkCommand { get; }
        public RelayCommand CancelCommand { get; }

        public ConnectionDialogViewModel()
        {
            BrowseServersCommand = new RelayCommand(ExecuteBrowseServers);
            // Test and OK share the same rule: both are available only once a server name is
            // entered.
            TestConnectionCommand = new RelayCommand(async () => await TestConnectionAsync(), () => !string.IsNullOrWhiteSpace(ServerName));
            OkCommand = new RelayCommand(ExecuteOk, () => !string.IsNullOrWhiteSpace(ServerName));
            // Any in-flight test is cancelled before closing. Result stays null, which lets the
            // caller tell Cancel from OK.
            CancelCommand = new RelayCommand(() => { _testCts?.Cancel(); _closeAction?.Invoke(); });
        }

        private void ExecuteBrowseServers()
        {
            // Delegates to the SQL Server browser dialog.
            string chosen = SqlBrowserDialog.Show(Application.Current?.MainWindow);
            if (!string.IsNullOrEmpty(chosen))
            {
                ServerName = chosen;
            }
        }

        private async Task TestConnectionAsync()
        {
            // Cancel any earlier test so only the newest one reports a result.
            _testCts?.Cancel();
            _testCts = new CancellationTokenSource();
            // The token is captured locally, so replacing _testCts later does not affect this
            // run's checks.
            var token = _testCts.Token;

            TestStatus = "Testing...";
            TestSuccess = null;

            try
            {
                // Validate with a quick connection test against tempdb.
                string connStr = BuildConnectionInfo().ConnectionString;
                await Task.Run(async () =>
                {
                    using (var conn = new SqlConnection(connStr))
                    {
                        await conn.OpenAsync(token);
                    }
                }, token).ConfigureAwait(true);

                // An open that finishes after cancellation still counts as cancelled, not as
                // success.
                token.ThrowIfCancellationRequested();
                TestStatus = "Connection successful.";
                TestSuccess = true;
            }
            catch (OperationCanceledException)
            {
                // A superseded test leaves the status to the newer test; only a test that is still
                // current clears it.
                if (_testCts.Token == token)
                {
                    TestStatus = string.Empty;
                    TestSuccess = null;
                }
            }
            catch (Exception ex)
            {
                TestStatus = ex.Message;
                TestSuccess = false;
            }
        }

        // Composes a DatabaseConnectionInfo from the current VM fields, used by both Test and OK.
        private DatabaseConnectionInfo BuildConnectionInfo()
        {
            return new DatabaseConnectionInfo
            {
                ServerName = ServerName,
                // SQL Pulse connects to tempdb for live login/host/query telemetry.
                DatabaseName = FixedDatabaseName,
                UseWindowsAuth = UseWindowsAuth,
                Username = Username,
                Password = _password,
            };
        }

        private void ExecuteOk()
        {
            // Result is set before closing so the caller can read it once the dialog returns.
            Result = BuildConnectionInfo();
            SaveRememberedConnection();
            _closeAction?.Invoke();
        }

        // Persists the connection settings so the next launch comes back pre-populated.
        private void SaveRememberedConnection()
        {
            ConnectionSettingsStore.Save(new ConnectionSettings
            {
                ServerName = ServerName,
                UseWindowsAuth = UseWindowsAuth,
                Username = UseWindowsAuth ? string.Empty : Username,
                ProtectedPassword = UseWindowsAuth ? string.Empty : ConnectionSettingsStore.ProtectPassword(_password),
            });
        }
    }
}
