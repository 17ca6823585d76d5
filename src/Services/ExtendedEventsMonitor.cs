/*
 * Tracks which logins, hosts and applications run which SQL on a SQL Server. It creates a
 * server-side Extended Events session that captures completed batches and RPCs into a ring buffer,
 * then polls the server every two seconds on a background task. Each poll keeps only ring-buffer
 * events newer than a timestamp watermark, replaces literals in each statement with placeholders,
 * and counts the result per (login, host, application) bucket in a size-limited LRU cache. The
 * same poll also swaps in fresh live-session counts per bucket. GetSnapshot runs on the caller's
 * thread alongside the loop and merges both into groups, each with its five most-executed query
 * shapes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SqlPulse.Models;

namespace SqlPulse.Services
{
    /// <summary>
    /// An instance can be started again after StopAsync; each StartAsync resets the watermark,
    /// buckets and counts.
    /// </summary>
    public class ExtendedEventsMonitor
    {
        private const string SessionName = "SqlPulse_XE";

        // How often we pull ring buffer + active session counts from the server.
        private const int PollIntervalMs = 2000;

        // Per login+host bucket: cap the number of distinct normalized query shapes
        // we remember, so a busy connection running thousands of unique statements
        // can't grow memory without bound. When full, least-recently-seen shapes
        // are evicted automatically (see LruCache).
        private const int MaxDistinctQueriesPerBucket = 500;

        /// <summary>
        /// Drops any leftover session of the same name, stopping it first if it is running, so
        /// creation cannot fail on a name clash; then creates and starts it. The ring buffer is
        /// capped at 4096 KB and discards its oldest events once full.
        /// </summary>
        private const string CreateSessionSql = @"
IF EXISTS (SELECT 1 FROM sys.server_event_sessions WHERE name = N'SqlPulse_XE')
BEGIN
    IF EXISTS (SELECT 1 FROM sys.dm_xe_sessions WHERE name = N'SqlPulse_XE')
        ALTER EVENT SESSION [SqlPulse_XE] ON SERVER STATE = STOP;
    DROP EVENT SESSION [SqlPulse_XE] ON SERVER;
END

CREATE EVENT SESSION [SqlPulse_XE] ON SERVER
ADD EVENT sqlserver.sql_batch_completed(
    ACTION (sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.server_principal_name)
),
ADD EVENT sqlserver.rpc_completed(
    ACTION (sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.server_principal_name)
)
ADD TARGET package0.ring_buffer(SET max_memory = 4096)
WITH (MAX_DISPATCH_LATENCY = 2 SECONDS, TRACK_CAUSALITY = OFF);

ALTER EVENT SESSION [SqlPulse_XE] ON SERVER STATE = START;
";

        /// <summary>
        /// Returns the ring buffer's whole current contents as one XML value, not just new events,
        /// which is why PollRingBufferAsync filters by timestamp; no row comes back when the
        /// session is not running.
        /// </summary>
        private const string RingBufferQuerySql = @"
SELECT CAST(st.target_data AS XML) AS TargetData
FROM sys.dm_xe_sessions s
JOIN sys.dm_xe_session_targets st ON st.event_session_address = s.address
WHERE s.name = N'SqlPulse_XE' AND st.target_name = N'ring_buffer';";

        /// <summary>
        /// NULL or empty host and program names map to the same "(unknown)" placeholder used when
        /// parsing events, so both sources produce matching bucket keys.
        /// </summary>
        private const string SessionCountsQuerySql = @"
SELECT
    s.login_name AS LoginName,
    COALESCE(NULLIF(s.host_name, N''), N'(unknown)') AS HostName,
    COALESCE(NULLIF(s.program_name, N''), N'(unknown)') AS ApplicationName,
    COUNT(*) AS SessionCount
FROM sys.dm_exec_sessions s
WHERE s.is_user_process = 1
GROUP BY s.login_name, COALESCE(NULLIF(s.host_name, N''), N'(unknown)'), COALESCE(NULLIF(s.program_name, N''), N'(unknown)');";

        /// <summary>
        /// Stops the session only if it is running, then drops it; does nothing when the session
        /// does not exist.
        /// </summary>
        private const string DropSessionSql = @"
IF EXISTS (SELECT 1 FROM sys.server_event_sessions WHERE name = N'SqlPulse_XE')
BEGIN
    IF EXISTS (SELECT 1 FROM sys.dm_xe_sessions WHERE name = N'SqlPulse_XE')
        ALTER EVENT SESSION [SqlPulse_XE] ON SERVER STATE = STOP;
    DROP EVENT SESSION [SqlPulse_XE] ON SERVER;
END
";

        /// <summary>
        /// Matches T-SQL string literals, optionally N-prefixed, with doubled quotes kept inside
        /// one match, e.g. 'O''Brien'.
        /// </summary>
        private static readonly Regex StringLiteralRegex = new Regex("N?'([^']|'')*'", RegexOptions.Compiled);
        private static readonly Regex HexLiteralRegex = new Regex("0x[0-9A-Fa-f]+", RegexOptions.Compiled);
        private static readonly Regex NumberRegex = new Regex(@"(?<![A-Za-z0-9_@#$])-?\d+(\.\d+)?", RegexOptions.Compiled);
        private static readonly Regex WhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        private string _connectionString;
        /// <summary>
        /// Created by each StartAsync and disposed by StopAsync once the loop task has finished.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _loopTask;
        /// <summary>
        /// Tuple keys compare by value, so equal strings coming from events and from session counts
        /// land in the same bucket; buckets are only removed by the Clear in StartAsync.
        /// </summary>
        private readonly ConcurrentDictionary<Tuple<string, string, string>, LoginHostBucket> _buckets =
            new ConcurrentDictionary<Tuple<string, string, string>, LoginHostBucket>();

        // Written by the poll loop, read by the UI thread via GetSnapshot().
        // Reference is swapped atomically as each poll's count snapshot lands.
        private volatile IReadOnlyDictionary<Tuple<string, string, string>, int> _sessionCounts =
            new Dictionary<Tuple<string, string, string>, int>();

        // Watermark for incremental ring-buffer reads.
        private DateTimeOffset _lastProcessedTimestamp = DateTimeOffset.MinValue;

        /// <summary>
        /// Set only after the server session has been created, so a failed StartAsync leaves it
        /// false and the call can be retried.
        /// </summary>
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Raised on a thread-pool thread by the poll loop with the exception message; the loop
        /// keeps running afterwards.
        /// </summary>
        public event EventHandler<string> ErrorOccurred;

        public async Task StartAsync(string connectionString)
        {
            if (IsRunning)
                throw new InvalidOperationException("Monitor is already running.");

            // Kept for the poll loop and for StopAsync, which both open their own connections with
            // it.
            _connectionString = connectionString;

            // The server session is created before any local state changes; if this throws, the
            // monitor stays stopped and keeps its earlier data.
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SqlCommand(CreateSessionSql, conn) { CommandTimeout = 30 })
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Starting from MinValue makes the first poll take every event in the new ring buffer,
            // since CreateSessionSql dropped the old session and its buffer.
            _lastProcessedTimestamp = DateTimeOffset.MinValue;
            _buckets.Clear();
            _sessionCounts = new Dictionary<Tuple<string, string, string>, int>();
            _cts = new CancellationTokenSource();
            IsRunning = true;
            // The task is kept so StopAsync can wait for the loop to exit.
            _loopTask = Task.Run(() => PollLoopAsync(_cts.Token));
        }

        public async Task StopAsync()
        {
            if (!IsRunning) return;
            // Cleared before cancelling, so a second StopAsync returns at the check above.
            IsRunning = false;
            _cts.Cancel();
            // Cancellation can surface as an exception from the awaited loop task; it is discarded
            // here.
            try { await _loopTask.ConfigureAwait(false); } catch { }
            _cts.Dispose();

            // Best-effort cleanup; ignore failures (session may already be gone, connection may be dead).
            try
            {
                using (var conn = new SqlConnection(_connectionString))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    using (var cmd = new SqlCommand(DropSessionSql, conn) { CommandTimeout = 30 })
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch { }
        }

        public List<LoginHostGroup> GetSnapshot()
        {
            // Reads the volatile reference once, so every bucket in this call is matched against
            // the same poll's counts.
            var counts = _sessionCounts;
            var results = new List<LoginHostGroup>();

            foreach (var kvp in _buckets)
            {
                var bucket = kvp.Value;
                // A bucket missing from the latest counts gets 0, because TryGetValue leaves the
                // out value at its default.
                counts.TryGetValue(kvp.Key, out int activeCount);

                // Copy under lock to get a stable point-in-time view, then release the lock before sorting.
                List<QueryStatInternal> queriesCopy = bucket.Queries.Snapshot();

                // Counts are read with Interlocked.Read because the poll thread increments them
                // concurrently.
                var queryStats = queriesCopy
                    .OrderByDescending(q => Interlocked.Read(ref q.Count))
                    .Take(5)
                    .Select(q => new QueryStat
                    {
                        QueryText = q.SampleText,
                        ExecutionCount = Interlocked.Read(ref q.Count),
                        LastSeenUtc = q.LastSeenUtc
                    })
                    .ToList();

                // Sums only the shapes still held in the LRU cache, so executions of evicted
                // shapes are left out; a bucket created from session counts alone gives 0 and a
                // null last-seen time.
                long totalExecutions = queriesCopy.Sum(q => Interlocked.Read(ref q.Count));
                DateTime? lastSeen = queriesCopy.Count > 0
                    ? (DateTime?)queriesCopy.Max(q => q.LastSeenUtc)
                    : null;

                var group = new LoginHostGroup
                {
                    LoginName = bucket.LoginName,
                    HostName = bucket.HostName,
                    ApplicationName = bucket.ApplicationName,
                    ActiveSessionCount = activeCount,
                    TotalQueriesObserved = totalExecutions,
                    LastQueryUtc = lastSeen
                };
                group.UpdateTopQueries(queryStats);
                results.Add(group);
            }

            // Busiest buckets come first, and ties are ordered by login name.
            return results
                .OrderByDescending(r => r.TotalQueriesObserved)
                .ThenBy(r => r.LoginName)
                .ToList();
        }

        /// <summary>
        /// Opens a new connection each cycle and disposes it before the delay, so a dropped
        /// connection only affects one cycle; the ring buffer is read before the session counts.
        /// </summary>
        private async Task PollLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var conn = new SqlConnection(_connectionString))
                    {
                        await conn.OpenAsync(token).ConfigureAwait(false);
                        await PollRingBufferAsync(conn, token).ConfigureAwait(false);
                        await PollSessionCountsAsync(conn, token).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Other failures are reported and the loop goes on to the next cycle; an
                    // OperationCanceledException is not caught and ends the loop task.
                    ErrorOccurred?.Invoke(this, ex.Message);
                }

                // Cancellation during the two-second wait exits the loop normally.
                try { await Task.Delay(PollIntervalMs, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Records every event newer than the watermark, then moves the watermark to the newest
        /// timestamp seen. E.g. with the watermark at 10:00:02 and events at 10:00:01, 10:00:03 and
        /// 10:00:04, the first is skipped, two are recorded and the watermark becomes 10:00:04.
        /// </summary>
        private async Task PollRingBufferAsync(SqlConnection conn, CancellationToken token)
        {
            string xmlText;
            using (var cmd = new SqlCommand(RingBufferQuerySql, conn))
            using (var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false))
            {
                // No row means the session is not running; the method returns without changing the
                // watermark.
                if (!await reader.ReadAsync(token).ConfigureAwait(false)) return;
                if (await reader.IsDBNullAsync(0, token).ConfigureAwait(false)) return;
                xmlText = reader.GetString(0);
            }

            var doc = XDocument.Parse(xmlText);
            if (doc.Root == null) return;

            var maxSeen = _lastProcessedTimestamp;

            foreach (XElement evt in doc.Root.Elements("event"))
            {
                XAttribute tsAttr = evt.Attribute("timestamp");
                if (tsAttr == null) continue;
                // AssumeUniversal treats a timestamp without an offset as UTC; timestamps that
                // fail to parse are skipped and do not move the watermark.
                if (!DateTimeOffset.TryParse(tsAttr.Value, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out DateTimeOffset ts))
                    continue;
                // Events at or before the watermark were counted by an earlier poll.
                if (ts <= _lastProcessedTimestamp) continue;
                if (ts > maxSeen) maxSeen = ts;

                // sql_batch_completed carries its text in batch_text and rpc_completed in
                // statement; events with neither, or with only whitespace, are dropped but have
                // already advanced maxSeen.
                string queryText = GetDataValue(evt, "batch_text") ?? GetDataValue(evt, "statement");
                if (string.IsNullOrWhiteSpace(queryText)) continue;

                // Missing or blank actions fall back to "(unknown)", the same placeholder
                // SessionCountsQuerySql uses.
                string login = GetActionValue(evt, "server_principal_name") ?? "(unknown)";
                if (string.IsNullOrWhiteSpace(login)) login = "(unknown)";

                string host = GetActionValue(evt, "client_hostname") ?? "(unknown)";
                if (string.IsNullOrWhiteSpace(host)) host = "(unknown)";

                string appName = GetActionValue(evt, "client_app_name") ?? "(unknown)";
                if (string.IsNullOrWhiteSpace(appName)) appName = "(unknown)";

                RecordExecution(login, host, appName, queryText, ts.UtcDateTime);
            }

            // Advanced once per poll, after every event in the document has been examined.
            _lastProcessedTimestamp = maxSeen;
        }

        private async Task PollSessionCountsAsync(SqlConnection conn, CancellationToken token)
        {
            var counts = new Dictionary<Tuple<string, string, string>, int>();

            using (var cmd = new SqlCommand(SessionCountsQuerySql, conn))
            using (var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(token).ConfigureAwait(false))
                {
                    // Only the login column can be NULL here, because the query already defaults
                    // host and program names.
                    string login = reader.IsDBNull(0) ? "(unknown)" : reader.GetString(0);
                    string host = reader.GetString(1);
                    string app = reader.GetString(2);
                    int count = reader.GetInt32(3);
                    counts[Key(login, host, app)] = count;
                }
            }

            // Replaced as a whole new dictionary, so readers see either the previous poll's counts
            // or this one's, never a mix.
            _sessionCounts = counts;

            // Pre-create buckets for sessions that have no observed live queries yet,
            // so they still show up in the display with a session count.
            foreach (Tuple<string, string, string> key in counts.Keys)
            {
                // GetOrAdd leaves existing buckets and their query stats untouched; a bucket
                // created here stays listed after its sessions end, with a count of 0.
                _buckets.GetOrAdd(key, k => new LoginHostBucket
                {
                    LoginName = k.Item1,
                    HostName = k.Item2,
                    ApplicationName = k.Item3
                });
            }
        }

        /// <summary>
        /// The sample text comes from the first statement seen for a shape; a shape that is evicted
        /// and later returns gets a new sample, and its count restarts at 1.
        /// </summary>
        private void RecordExecution(string login, string host, string appName, string queryText, DateTime seenUtc)
        {
            LoginHostBucket bucket = _buckets.GetOrAdd(
                Key(login, host, appName),
                _ => new LoginHostBucket { LoginName = login, HostName = host, ApplicationName = appName });

            string normalized = NormalizeQuery(queryText);
            // LruCache.GetOrAdd also marks the shape most recently used, so recently seen shapes
            // are the last to be evicted once a bucket exceeds 500.
            QueryStatInternal stat = bucket.Queries.GetOrAdd(normalized, _ => new QueryStatInternal
            {
                SampleText = Truncate(TrimLeadingBlankLines(queryText), 8000)
            });
            // Interlocked because GetSnapshot reads Count from another thread.
            Interlocked.Increment(ref stat.Count);
            stat.LastSeenUtc = seenUtc;
        }

        private static Tuple<string, string, string> Key(string login, string host, string appName)
            => Tuple.Create(login, host, appName);

        // Collapses strings, hex literals, and bare numbers to ? placeholders,
        // so "SELECT * FROM t WHERE id = 5" and "... WHERE id = 99" count as one shape.
        internal static string NormalizeQuery(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return string.Empty;
            string normalized = sql;
            // Hex literals are replaced first; otherwise NumberRegex would turn the 0 of 0x1F into
            // ? and leave x1F behind.
            normalized = HexLiteralRegex.Replace(normalized, "?");
            // Strings are collapsed before numbers so digits inside them are not replaced
            // separately; e.g. WHERE t1.id = -5 AND name = N'x1' becomes WHERE t1.id = ? AND name
            // = '?'.
            normalized = StringLiteralRegex.Replace(normalized, "'?'");
            normalized = NumberRegex.Replace(normalized, "?");
            // Runs of whitespace, including line breaks, become one space, so the same statement
            // formatted differently counts as one shape.
            normalized = WhitespaceRegex.Replace(normalized, " ").Trim();
            return normalized;
        }

        /// <summary>
        /// Appends " ..." only when the text is cut, so a 9000-character text becomes its first
        /// 8000 characters plus the marker, 8004 characters in all.
        /// </summary>
        private static string Truncate(string s, int maxLen)
            => s.Length > maxLen ? s.Substring(0, maxLen) + " ..." : s;

        // Drops any blank or whitespace-only lines that sit before the first actual
        // statement text. Leading spaces on the first non-blank line and everything
        // after it are preserved exactly.
        private static string TrimLeadingBlankLines(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // E.g. "\r\n  \r\n  SELECT 1" returns "  SELECT 1": each whitespace-only line,
            // including its \r, is skipped by moving past its \n.
            int i = 0;
            while (i < s.Length)
            {
                int nl = s.IndexOf('\n', i);
                string line = nl >= 0 ? s.Substring(i, nl - i) : s.Substring(i);
                if (!string.IsNullOrWhiteSpace(line)) break;
                // Text that is entirely whitespace returns an empty string.
                if (nl < 0) return string.Empty;
                i = nl + 1;
            }
            return s.Substring(i);
        }

        /// <summary>
        /// Returns the value child of the first data element whose name attribute matches, or null
        /// when either is missing.
        /// </summary>
        private static string GetDataValue(XElement evt, string name)
            => evt.Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == name)?
               .Element("value")?.Value;

        /// <summary>
        /// The same lookup over action elements, which hold the client app, host and login captured
        /// by the session.
        /// </summary>
        private static string GetActionValue(XElement evt, string name)
            => evt.Elements("action").FirstOrDefault(a => (string)a.Attribute("name") == name)?
               .Element("value")?.Value;

        /// <summary>
        /// Login, host and application are set once when the bucket is created and only read
        /// afterwards.
        /// </summary>
        private class LoginHostBucket
        {
            public string LoginName;
            public string HostName;
            public string ApplicationName;
            public readonly LruCache<string, QueryStatInternal> Queries =
                new LruCache<string, QueryStatInternal>(MaxDistinctQueriesPerBucket);
        }

        /// <summary>
        /// Count is a field, not a property, so it can be passed by ref to Interlocked methods.
        /// </summary>
        private class QueryStatInternal
        {
            public string SampleText;
            public long Count;
            public DateTime LastSeenUtc;
        }
    }
}
