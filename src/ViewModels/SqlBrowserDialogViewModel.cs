/*
 * Drives a dialog for choosing a SQL Server instance. Refresh runs three discovery scans at once
 * on worker threads: local registry values, installed Windows services, and the
 * SqlDataSourceEnumerator network enumeration. Each scan passes its hits to AddInstance, which
 * moves onto the UI dispatcher and drops names it has already seen. A separate query sends one UDP
 * datagram to port 1434 on a named host, parses the key;value reply and adds the results without
 * clearing the list. OK copies the chosen DisplayName into SelectedServerName and then calls the
 * close callback that the view supplies through SetCloseAction.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Data.Sql;

namespace SqlPulse.ViewModels
{
    public class SqlBrowserDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplied by the view through SetCloseAction; while it is null, OK still records the
        /// selection and Cancel runs, but neither closes anything.
        /// </summary>
        private Action? _closeAction;
        private SqlServerInstance? _selectedInstance;
        private bool _isSearching;
        private string _statusMessage = string.Empty;
        private string _specificServer = string.Empty;

        public void SetCloseAction(Action close) => _closeAction = close;

        public ObservableCollection<SqlServerInstance> Instances { get; } = new ObservableCollection<SqlServerInstance>();
        public ObservableCollection<string> DiagMessages { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Holds the DisplayName values already listed by the automatic scans, compared without
        /// regard to case, so two names differing only in case count as one entry; it is changed
        /// only in AddInstance's dispatcher-thread path and in the reset at the start of
        /// SearchAsync.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _seenInstances = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public SqlServerInstance? SelectedInstance
        {
            get => _selectedInstance;
            set => SetField(ref _selectedInstance, value);
        }

        public bool IsSearching
        {
            get => _isSearching;
            set => SetField(ref _isSearching, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        public string SpecificServer
        {
            get => _specificServer;
            set => SetField(ref _specificServer, value);
        }

        /// <summary>
        /// Set only by ExecuteOk, so it stays null after Cancel, which lets a caller tell the two
        /// outcomes apart once the dialog has closed.
        /// </summary>
        public string? SelectedServerName { get; private set; }

        public RelayCommand RefreshCommand { get; }
        public RelayCommand SearchSpecificCommand { get; }
        public RelayCommand OkCommand { get; }
        public RelayCommand CancelCommand { get; }

        public SqlBrowserDialogViewModel()
        {
            RefreshCommand = new RelayCommand(async () => await SearchAsync(), () => !_isSearching);
            // Needs non-blank input, and is disabled while a scan is running like Refresh.
            SearchSpecificCommand = new RelayCommand(async () => await SearchSpecificAsync(), () => !_isSearching && !string.IsNullOrWhiteSpace(SpecificServer));
            OkCommand = new RelayCommand(ExecuteOk, () => _selectedInstance != null);
            CancelCommand = new RelayCommand(() => _closeAction?.Invoke());
        }

        private void AddInstance(SqlServerInstance instance)
        {
            // The scans call this from thread-pool threads, so the collection and the seen-set are
            // only touched on the dispatcher thread: called there, the add happens at once,
            // otherwise it is queued with BeginInvoke and runs later. If Application.Current is
            // null, neither branch adds anything.
            if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
            {
                // HashSet.Add returns false for a name already present, so an instance reported by
                // both the registry and the services scan, or by both registry views, is listed
                // once.
                if (_seenInstances.Add(instance.DisplayName))
                    Instances.Add(instance);
            }
            else
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_seenInstances.Add(instance.DisplayName))
                        Instances.Add(instance);
                }));
            }
        }

        private void AddDiag(string message)
        {
            // The timestamp is taken on the calling thread before any dispatch, so a queued
            // message keeps the time at which the event was logged.
            var stamped = $"[{DateTime.Now:HH:mm:ss}] {message}";
            if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
            {
                DiagMessages.Add(stamped);
            }
            else
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    DiagMessages.Add(stamped)));
            }
        }

        /* -------------------------------------------------------
           Automatic search — only reports auto-discoverable instances.
           The specific-server query is NEVER called from here;
           it is under its own separate command.
        ------------------------------------------------------- */

        public async Task SearchAsync()
        {
            IsSearching = true;
            StatusMessage = "Searching for SQL Server instances...";
            // The list, the log and the seen-set are cleared together; if _seenInstances kept old
            // names, instances from the previous scan would be rejected as duplicates even though
            // the list had been emptied.
            Instances.Clear();
            DiagMessages.Clear();
            _seenInstances.Clear();

            // Each scan catches and logs its own exceptions, so one failing source does not stop
            // the others and WhenAll does not fault because of them.
            await Task.WhenAll(
                Task.Run(() => GetLocalInstancesFromRegistry()),   // registry 64-bit + 32-bit
                Task.Run(() => GetLocalInstancesFromServices()),   // Windows services
                Task.Run(() => GetNetworkInstances())              // passive SQL Browser broadcast
            );

            IsSearching = false;
            StatusMessage = Instances.Count > 0
                ? $"Found {Instances.Count} instance(s)."
                : "No instances found automatically. Enter a server name and click Query.";
            AddDiag($"Scan complete - {Instances.Count} instance(s) found.");
        }

        /* -------------------------------------------------------
           Specific-server query — fully independent of automatic search.
           Results are ADDED to the list; nothing is cleared.
        ------------------------------------------------------- */

        private async Task SearchSpecificAsync()
        {
            // Repeats the command's CanExecute check, so a direct call with blank input does
            // nothing and leaves IsSearching untouched.
            if (string.IsNullOrWhiteSpace(SpecificServer)) return;
            IsSearching = true;
            StatusMessage = $"Querying {SpecificServer.Trim()}...";
            // Only the log is cleared; earlier results stay, so a specific host can be added on
            // top of an automatic scan.
            DiagMessages.Clear();

            try
            {
                // QueryServerDirectAsync swallows its own network errors and returns at least one
                // row, so the catch below only sees failures from the code around the call.
                var found = await QueryServerDirectAsync(SpecificServer.Trim());

                // A fresh set built from the visible list is used instead of _seenInstances, so
                // the check covers everything currently shown, including rows from earlier
                // specific queries; _seenInstances is not updated here.
                var existing = new System.Collections.Generic.HashSet<string>(
                    Instances.Select(i => i.DisplayName), StringComparer.OrdinalIgnoreCase);

                foreach (var inst in found)
                    if (existing.Add(inst.DisplayName))
                        Instances.Add(inst);

                // found.Count counts every reply row, including ones skipped as duplicates. The
                // fallback row is the only one without an instance name, since SQL Browser names
                // every instance it reports.
                StatusMessage = found.Any(i => i.InstanceName.Length > 0)
                    ? $"Found {found.Count} instance(s) on {SpecificServer.Trim()}."
                    : $"No response from {SpecificServer.Trim()} - added as default instance.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
                DiagMessages.Add(ex.Message);
            }
            finally
            {
                // Runs even when the query throws, so Refresh and Query are never left blocked by
                // IsSearching.
                IsSearching = false;
            }
        }

        private void ExecuteOk()
        {
            // The command's CanExecute already requires a selection; this guard covers a direct
            // call.
            if (_selectedInstance == null) return;
            SelectedServerName = _selectedInstance.DisplayName;
            _closeAction?.Invoke();
        }

        /* -------------------------------------------------------
           Helper methods
        ------------------------------------------------------- */

        // Reads the engine version from the local SQL Server registry.
        // instanceAlias is the name from "Instance Names\SQL" (e.g. "SQLEXPRESS").
        // view is the registry view to read those keys from.
        private string GetLocalVersion(string instanceAlias, RegistryView view)
        {
            // Every failure path returns "(local)" as the version: a missing names key, a missing
            // or empty mapping, a missing CurrentVersion value, or any exception. Callers
            // therefore always get a non-empty string.
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

                using var namesKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (namesKey == null) return "(local)";

                // The value under "Instance Names\SQL" maps the alias to the key name of that
                // instance's own subtree; for example, an alias SQLEXPRESS whose value is
                // MSSQL15.SQLEXPRESS leads to ...\MSSQL15.SQLEXPRESS\MSSQLServer\CurrentVersion.
                var instanceKey = namesKey.GetValue(instanceAlias) as string;
                if (string.IsNullOrEmpty(instanceKey)) return "(local)";

                using var versionKey = hklm.OpenSubKey(
                    $@"SOFTWARE\Microsoft\Microsoft SQL Server\{instanceKey}\MSSQLServer\CurrentVersion");
                var version = versionKey?.GetValue("CurrentVersion") as string;
                return string.IsNullOrEmpty(version) ? "(local)" : version;
            }
            catch { return "(local)"; }
        }

        // Registry: 64-bit view, then 32-bit view
        private void GetLocalInstancesFromRegistry()
        {
            AddDiag("Registry: scanning for local SQL Server instances...");
            try
            {
                // Both views are read because 64-bit and 32-bit installs register under different
                // views; an instance seen in both is collapsed by AddInstance, but found counts
                // each sighting.
                var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
                int found = 0;
                foreach (var view in views)
                {
                    using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var listKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                    if (listKey == null) continue;

                    foreach (var valueName in listKey.GetValueNames())
                    {
                        // Passes the same view, so the version lookup reads the same registry tree
                        // that listed the alias.
                        var version = GetLocalVersion(valueName, view);
                        AddInstance(new SqlServerInstance
                        {
                            ServerName   = Environment.MachineName,
                            InstanceName = valueName,
                            Version      = version,
                        });
                        AddDiag($"Registry: found instance '{valueName}' on {Environment.MachineName} v{version}.");
                        found++;
                    }
                }
                if (found == 0) AddDiag("Registry: no local instances found.");
            }
            catch (Exception ex)
            {
                AddDiag($"Registry: error - {ex.Message}");
            }
        }

        // Windows services named MSSQLSERVER or MSSQL$<instance>
        private void GetLocalInstancesFromServices()
        {
            AddDiag("Services: scanning Windows services for SQL Server...");
            try
            {
                int found = 0;
                foreach (var svc in ServiceController.GetServices())
                {
                    if (svc.ServiceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                    {
                        // RegistryView.Default follows the bitness of the running process, so a
                        // 32-bit process reads the 32-bit view here; on any miss the version is
                        // "(local)".
                        var version = GetLocalVersion("MSSQLSERVER", RegistryView.Default);
                        AddInstance(new SqlServerInstance
                        {
                            ServerName   = Environment.MachineName,
                            InstanceName = "MSSQLSERVER",
                            Version      = version,
                        });
                        AddDiag($"Services: found default instance on {Environment.MachineName} v{version}.");
                        found++;
                    }
                    else if (svc.ServiceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, "MSSQL$SQLEXPRESS" with its six-character prefix removed
                        // leaves "SQLEXPRESS".
                        var instanceName = svc.ServiceName.Substring("MSSQL$".Length);
                        var version = GetLocalVersion(instanceName, RegistryView.Default);
                        AddInstance(new SqlServerInstance
                        {
                            ServerName   = Environment.MachineName,
                            InstanceName = instanceName,
                            Version      = version,
                        });
                        AddDiag($"Services: found named instance '{instanceName}' on {Environment.MachineName} v{version}.");
                        found++;
                    }
                }
                if (found == 0) AddDiag("Services: no SQL Server services found.");
            }
            catch (Exception ex)
            {
                AddDiag($"Services: error - {ex.Message}");
            }
        }

        // Passive SQL Browser broadcast (UDP 1434) - discovers instances the registry can't see
        private void GetNetworkInstances()
        {
            AddDiag("Network: broadcasting for SQL Server instances (SQL Browser)...");
            try
            {
                // GetDataSources blocks until the enumeration finishes, which is why this scan
                // runs inside Task.Run; the table holds one row per responding instance.
                var table = SqlDataSourceEnumerator.Instance.GetDataSources();
                if (table.Rows.Count == 0)
                {
                    AddDiag("Network: no instances responded (SQL Browser may be disabled).");
                    return;
                }

                foreach (System.Data.DataRow row in table.Rows)
                {
                    // A DBNull cell becomes an empty string through ToString, so a row with no
                    // instance name gets InstanceName set to an empty string.
                    var server   = row["ServerName"]?.ToString()   ?? string.Empty;
                    var instance = row["InstanceName"]?.ToString() ?? string.Empty;
                    var version  = row["Version"]?.ToString()      ?? string.Empty;
                    // Only the exact text "Yes" marks a cluster; any other value, including
                    // DBNull, gives false.
                    var clustered = row["IsClustered"]?.ToString() == "Yes";
                    AddInstance(new SqlServerInstance
                    {
                        ServerName   = server,
                        InstanceName = instance,
                        Version      = version,
                        IsClustered  = clustered,
                    });
                    var name = string.IsNullOrEmpty(instance) ? server : $"{server}\\{instance}";
                    AddDiag($"Network: found '{name}' v{version}{(clustered ? " [clustered]" : "")}.");
                }
            }
            catch (Exception ex)
            {
                AddDiag($"Network: error - {ex.Message}");
            }
        }

        // Sends a targeted UDP request to the SQL Browser port then waits up to 3 s for the reply.
        // Returns any instances the server reports; falls back to a single default instance.
        private async Task<System.Collections.Generic.List<SqlServerInstance>> QueryServerDirectAsync(string server)
        {
            var results = new System.Collections.Generic.List<SqlServerInstance>();

            try
            {
                using var udp = new UdpClient();
                udp.Client.ReceiveTimeout = 3000;
                // Connect on UDP sends nothing; it sets the default remote endpoint so SendAsync
                // and ReceiveAsync need no address. A host name that fails to resolve throws here,
                // into the outer catch.
                udp.Connect(server, 1434);
                await udp.SendAsync(new byte[] { 0x03 }, 1);

                try
                {
                    // The 3000 ms wait for the reply is enforced by racing ReceiveAsync against
                    // Task.Delay; if the delay wins, the thrown TimeoutException lands in the
                    // inner catch, results stays empty and the fallback row is returned.
                    var receiveTask = udp.ReceiveAsync();
                    if (await Task.WhenAny(receiveTask, Task.Delay(3000)) != receiveTask)
                        throw new System.TimeoutException();
                    var result = await receiveTask;
                    // The first three bytes of the reply are skipped and the rest is decoded as
                    // text; a reply shorter than three bytes makes GetString throw, and the inner
                    // catch then leads to the fallback row.
                    var text = Encoding.UTF8.GetString(result.Buffer, 3, result.Buffer.Length - 3);
                    // Instances are separated by ";;", and RemoveEmptyEntries drops the trailing
                    // empty piece, so
                    // "ServerName;HOST;InstanceName;A;;ServerName;HOST;InstanceName;B;;" gives two
                    // entries.
                    var entries = text.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var entry in entries)
                    {
                        // SqlBrowser packs key;value pairs separated by ';'
                        var parts = entry.Split(';');
                        var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // Parts are read as alternating key and value; for ServerName, HOST,
                        // InstanceName, A, Version the loop runs with i = 0 and 2 and the dangling
                        // "Version" is ignored, while a repeated key keeps its last value.
                        for (int i = 0; i + 1 < parts.Length; i += 2)
                            dict[parts[i]] = parts[i + 1];

                        results.Add(new SqlServerInstance
                        {
                            ServerName   = dict.TryGetValue("ServerName",   out var sn) ? sn : server,
                            InstanceName = dict.TryGetValue("InstanceName", out var iN) ? iN : string.Empty,
                            Version      = dict.TryGetValue("Version",      out var v)  ? v  : string.Empty,
                            IsClustered  = dict.TryGetValue("IsClustered",  out var ic) && ic.Equals("Yes", StringComparison.OrdinalIgnoreCase),
                        });
                    }
                }
                catch { /* timeout - handled below */ }
            }
            catch { /* UDP send failed */ }

            // Always return at least the plain server row so the user can connect
            if (results.Count == 0)
                results.Add(new SqlServerInstance { ServerName = server });

            // The list is never empty: a failed send, a timeout, an unreadable reply or a reply
            // with no entries all end with the single row that has only ServerName set.
            return results;
        }
    }
}
