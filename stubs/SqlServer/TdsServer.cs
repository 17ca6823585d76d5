// Stand-in for SQL Server, for tests and tries: listens on 127.0.0.1, accepts one SQL login, and
// does the real work of the statements SqlPulse's ExtendedEventsMonitor sends: it creates and
// drops Extended Events sessions, records every completed batch in their ring buffers, and lists
// the open sessions. Any other batch is answered with DONE and no rows.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SqlServerStub
{
    public sealed class TdsServer : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex CreateEventSession = new Regex(@"CREATE\s+EVENT\s+SESSION\s+\[([^\]]+)\]", Options);
        private static readonly Regex DropEventSession = new Regex(@"DROP\s+EVENT\s+SESSION\s+\[([^\]]+)\]", Options);
        private static readonly Regex RingBufferQuery = new Regex(@"sys\.dm_xe_session_targets.*\bs\.name\s*=\s*N'([^']+)'", Options);
        private static readonly Regex SessionsQuery = new Regex(@"\bFROM\s+sys\.dm_exec_sessions\b", Options);

        private readonly string _login;
        private readonly string _password;
        private readonly TcpListener _listener;
        private readonly object _lock = new object();
        private readonly List<TdsConnection> _sessions = new List<TdsConnection>();
        // Running event sessions by name, each with its ring buffer of recorded events.
        private readonly Dictionary<string, List<XElement>> _eventSessions =
            new Dictionary<string, List<XElement>>(StringComparer.OrdinalIgnoreCase);
        private int _nextSpid = 51;

        public TdsServer(int port, string login, string password)
        {
            _login = login;
            _password = password;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptLoopAsync();
        }

        public int Port { get; }

        public bool HasEventSession(string name)
        {
            lock (_lock) return _eventSessions.ContainsKey(name);
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_lock)
            {
                foreach (TdsConnection session in _sessions.ToList())
                    session.Close();
            }
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { return; }
                _ = new TdsConnection(this, client).RunAsync();
            }
        }

        // Checks a LOGIN7's credentials; on success the connection becomes a session and gets its SPID.
        internal bool Authenticate(TdsConnection connection, string password)
        {
            if (!string.Equals(connection.Login, _login, StringComparison.OrdinalIgnoreCase) || password != _password)
                return false;
            lock (_lock)
            {
                connection.Spid = _nextSpid++;
                _sessions.Add(connection);
            }
            return true;
        }

        internal void EndSession(TdsConnection connection)
        {
            lock (_lock) _sessions.Remove(connection);
        }

        /// <summary>
        /// Runs one SQL batch for a session; returns its result set, or null when it has none.
        /// </summary>
        internal DataTable Execute(TdsConnection connection, string sql)
        {
            lock (_lock)
            {
                DataTable result = null;
                Match match;
                // Creating a session here starts recording at once, replaces any session of the
                // same name and ignores the events and predicates listed; SQL Server rejects a
                // name already in use, filters by the statement, and records nothing until the
                // session is started with ALTER EVENT SESSION. Because recording follows below,
                // the CREATE batch becomes the new session's first event.
                if ((match = CreateEventSession.Match(sql)).Success)
                    _eventSessions[match.Groups[1].Value] = new List<XElement>();
                else if ((match = DropEventSession.Match(sql)).Success)
                    _eventSessions.Remove(match.Groups[1].Value);
                else if ((match = RingBufferQuery.Match(sql)).Success)
                    result = RingBuffer(match.Groups[1].Value);
                else if (SessionsQuery.IsMatch(sql))
                    result = SessionCounts();

                // sql_batch_completed, caught by every running event session.
                foreach (List<XElement> ringBuffer in _eventSessions.Values)
                    ringBuffer.Add(BatchCompleted(connection, sql));
                return result;
            }
        }

        private DataTable RingBuffer(string sessionName)
        {
            var table = new DataTable();
            table.Columns.Add("TargetData", typeof(string));
            if (_eventSessions.TryGetValue(sessionName, out List<XElement> events))
            {
                // The ring buffer here grows without bound and carries only the eventCount
                // attribute, unlike SQL Server's, which drops old events at its limits and reports
                // more attributes.
                var target = new XElement("RingBufferTarget",
                    new XAttribute("eventCount", events.Count), events);
                table.Rows.Add(target.ToString(SaveOptions.DisableFormatting));
            }
            return table;
        }

        private DataTable SessionCounts()
        {
            var table = new DataTable();
            foreach (string name in new[] { "LoginName", "HostName", "ApplicationName" })
                table.Columns.Add(name, typeof(string)).MaxLength = 128;
            table.Columns.Add("SessionCount", typeof(int));
            foreach (var group in _sessions.GroupBy(s => (s.Login, Unknown(s.Host), Unknown(s.Application))))
                table.Rows.Add(group.Key.Item1, group.Key.Item2, group.Key.Item3, group.Count());
            return table;
        }

        private static string Unknown(string value) => string.IsNullOrEmpty(value) ? "(unknown)" : value;

        private static XElement BatchCompleted(TdsConnection connection, string sql)
        {
            XElement Action(string name, string value) => new XElement("action",
                new XAttribute("name", name), new XAttribute("package", "sqlserver"), new XElement("value", value));

            return new XElement("event",
                new XAttribute("name", "sql_batch_completed"),
                new XAttribute("package", "sqlserver"),
                new XAttribute("timestamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ")),
                new XElement("data", new XAttribute("name", "batch_text"), new XElement("value", sql)),
                Action("server_principal_name", connection.Login),
                Action("client_hostname", connection.Host),
                Action("client_app_name", connection.Application));
        }
    }
}
