using System;

namespace SqlPulse.Models
{
    // One normalized query shape within a (login, host, application) group.
    public class QueryStat
    {
        // The first raw text seen for the shape.
        public string QueryText { get; set; }
        public long ExecutionCount { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }
}
