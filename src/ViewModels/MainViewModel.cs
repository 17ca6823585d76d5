using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using SqlPulse.Models;
using SqlPulse.Services;

namespace SqlPulse.ViewModels
{
    // Top level view model for the main window.
    // Hosts the login/host grouped query display fed by the Extended Events monitor.
    public class MainViewModel : ViewModelBase
    {
        // How often the grid refreshes from the monitor's in-memory aggregates.
        private const int RefreshIntervalMs = 1000;

        /// <summary>
        /// Started in ConnectAsync and stopped in DisconnectAsync; RefreshGrid reads its aggregates
        /// through GetSnapshot.
        /// </summary>
        private readonly ExtendedEventsMonitor _monitor = new ExtendedEventsMonitor();
        private readonly DispatcherTimer _refreshTimer;

        private bool _isConnected;
        private string _statusText = "Not connected.";
        private string _serverLabel = string.Empty;
        private string _connectedForText = "Not connected";
        private int _accountsSeenCount;
        private int _hostsSeenCount;
        private long _totalQueriesSeen;
        private string _filterText = string.Empty;
        private DateTime? _connectedSinceUtc;

        // The grid source.
        public ObservableCollection<LoginHostGroup> Rows { get; } = new ObservableCollection<LoginHostGroup>();
        public ICollectionView RowsView { get; }

        public bool IsConnected
        {
            get => _isConnected;
            private set => SetField(ref _isConnected, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetField(ref _statusText, value);
        }

        // Server name shown in the window header while connected.
        public string ServerLabel
        {
            get => _serverLabel;
            private set => SetField(ref _serverLabel, value);
        }

        // "Connected for XX:XX" heartbeat text, updated by the refresh timer.
        public string ConnectedForText
        {
            get => _connectedForText;
            private set => SetField(ref _connectedForText, value);
        }

        // Distinct login count from the telemetry.
        public int AccountsSeenCount
        {
            get => _accountsSeenCount;
            private set => SetField(ref _accountsSeenCount, value);
        }

        // Distinct host count from the telemetry.
        public int HostsSeenCount
        {
            get => _hostsSeenCount;
            private set => SetField(ref _hostsSeenCount, value);
        }

        // Total queries observed across all rows.
        public long TotalQueriesSeen
        {
            get => _totalQueriesSeen;
            private set => SetField(ref _totalQueriesSeen, value);
        }

        // Text the toolbar filter box binds to. Filters login, host, and application names.
        public string FilterText
        {
            get => _filterText;
            set
            {
                // Only re-filter when SetField reports an actual change, so rebinding the same
                // text does not rebuild the view.
                if (SetField(ref _filterText, value))
                {
                    RowsView.Refresh();
                }
            }
        }

        public MainViewModel()
        {
            _monitor.ErrorOccurred += Monitor_ErrorOccurred;
            // DispatcherTimer ticks on the dispatcher thread that created it, so RefreshGrid can
            // modify Rows and the bound properties directly.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RefreshIntervalMs) };
            _refreshTimer.Tick += (s, e) => RefreshGrid();

            // This is the default view, which any binding to Rows also uses, so the filter applies
            // there too.
            RowsView = CollectionViewSource.GetDefaultView(Rows);
            RowsView.Filter = MatchesFilter;
        }

        // Toolbar filter predicate for the grid.
        private bool MatchesFilter(object item)
        {
            // A blank or whitespace-only filter shows every row. Otherwise the trimmed text is
            // matched as a case-insensitive substring.
            if (string.IsNullOrWhiteSpace(FilterText))
            {
                return true;
            }
            // Items that are not LoginHostGroup rows are hidden while a filter is active.
            if (!(item is LoginHostGroup row))
            {
                return false;
            }
            string needle = FilterText.Trim();
            return Contains(row.LoginName, needle) ||
                   Contains(row.HostName, needle) ||
                   Contains(row.ApplicationName, needle);
        }

        /// <summary>
        /// A null or empty field never matches, even against a one-character needle.
        /// </summary>
        private static bool Contains(string haystack, string needle) =>
            !string.IsNullOrEmpty(haystack) && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

        // Starts monitoring the server with the given connection and turns on the refresh loop.
        public async System.Threading.Tasks.Task ConnectAsync(string connectionString, string serverDisplayName)
        {
            StatusText = "Connecting...";
            try
            {
                // StartAsync runs before anything is cleared, so a failed connect leaves the
                // previous snapshot in the grid. ConfigureAwait(true) resumes on the UI thread,
                // which Rows and the timer need.
                await _monitor.StartAsync(connectionString).ConfigureAwait(true);
                Rows.Clear();
                ServerLabel = serverDisplayName;
                _connectedSinceUtc = DateTime.UtcNow;
                IsConnected = true;
                StatusText = "Monitoring " + serverDisplayName;
                _refreshTimer.Start();
                // Refresh at once so the grid fills without waiting a full interval.
                RefreshGrid();
            }
            catch (Exception ex)
            {
                IsConnected = false;
                StatusText = "Connection failed: " + ex.Message;
                // The status already carries the message, and rethrowing lets the caller react
                // too.
                throw;
            }
        }

        // Stops monitoring and clears the in-memory telemetry from view.
        public async System.Threading.Tasks.Task DisconnectAsync()
        {
            // The timer stops before the await so no tick polls the monitor while it is shutting
            // down.
            _refreshTimer.Stop();
            StatusText = "Disconnecting...";
            try
            {
                await _monitor.StopAsync().ConfigureAwait(true);
            }
            finally
            {
                // This reset runs even when StopAsync throws. That exception still reaches the
                // caller afterwards.
                IsConnected = false;
                StatusText = "Not connected.";
                ServerLabel = string.Empty;
                _connectedSinceUtc = null;
                ConnectedForText = "Not connected";
                AccountsSeenCount = 0;
                HostsSeenCount = 0;
                TotalQueriesSeen = 0;
                // The in-memory telemetry is intentionally left in Rows until the next Connect so the user sees the last captured snapshot.
            }
        }

        // Pulls the latest rows from the monitor and refreshes the count tiles.
        private void RefreshGrid()
        {
            var snapshot = _monitor.GetSnapshot();

            // Update existing rows and add new ones.
            foreach (var updated in snapshot)
            {
                // Rows are keyed by exact, case-sensitive login, host and application. Rows
                // missing from a later snapshot are never removed here, so Rows only grows until
                // the next connect clears it.
                var existing = Rows.FirstOrDefault(r =>
                    r.LoginName == updated.LoginName &&
                    r.HostName == updated.HostName &&
                    r.ApplicationName == updated.ApplicationName);
                if (existing != null)
                {
                    // Copying fields into the existing instance keeps the bound row object the
                    // same across ticks.
                    existing.ActiveSessionCount = updated.ActiveSessionCount;
                    existing.TotalQueriesObserved = updated.TotalQueriesObserved;
                    existing.LastQueryUtc = updated.LastQueryUtc;
                    existing.UpdateTopQueries(updated.TopQueries);
                }
                else
                {
                    // The snapshot object itself becomes the row, and later ticks update it in
                    // place.
                    Rows.Add(updated);
                }
            }

            // These counts ignore case, so two rows differing only in letter case count as one
            // login or host.
            AccountsSeenCount = Rows.Select(r => r.LoginName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            HostsSeenCount = Rows.Select(r => r.HostName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            TotalQueriesSeen = Rows.Sum(r => r.TotalQueriesObserved);

            if (_connectedSinceUtc.HasValue)
            {
                ConnectedForText = "Connected for " + FormatElapsed(DateTime.UtcNow - _connectedSinceUtc.Value);
            }
        }

        private static string FormatElapsed(TimeSpan elapsed)
        {
            // Hours are truncated and not capped. For example, 3725 s gives "1:02:05", 125 s gives
            // "02:05", and 90000 s gives "25:00:00".
            return elapsed.TotalHours >= 1
                ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
                : $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        }

        private void Monitor_ErrorOccurred(object sender, string message)
        {
            // Posted through the dispatcher so StatusText changes on the UI thread, whatever
            // thread raised the event. With no Application.Current the message is dropped.
            Application.Current?.Dispatcher.BeginInvoke((Action)(() =>
            {
                StatusText = "Monitoring " + ServerLabel + " (last poll error: " + message + ")";
            }));
        }
    }
}
