using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SqlPulse.ViewModels;

namespace SqlPulse.Models
{
    // One grid row: the activity of one (login, host, application) triple. MainViewModel updates
    // rows in place, so every value tells the grid when it changes.
    public class LoginHostGroup : ViewModelBase
    {
        private int _activeSessionCount;
        private long _totalQueriesObserved;
        private DateTime? _lastQueryUtc;

        public string LoginName { get; set; }
        public string HostName { get; set; }
        public string ApplicationName { get; set; }

        public int ActiveSessionCount
        {
            get => _activeSessionCount;
            set => SetField(ref _activeSessionCount, value);
        }

        public long TotalQueriesObserved
        {
            get => _totalQueriesObserved;
            set => SetField(ref _totalQueriesObserved, value);
        }

        public DateTime? LastQueryUtc
        {
            get => _lastQueryUtc;
            set => SetField(ref _lastQueryUtc, value);
        }

        // The most executed shapes, most executed first.
        public ObservableCollection<QueryStat> TopQueries { get; } = new ObservableCollection<QueryStat>();

        public void UpdateTopQueries(IEnumerable<QueryStat> queries)
        {
            TopQueries.Clear();
            foreach (QueryStat query in queries)
                TopQueries.Add(query);
        }
    }
}
