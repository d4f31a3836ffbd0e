/*
 * Records one execution run as a timestamp plus the result tree collected for it, for binding in a
 * history list.
 */
using System;
using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace BelreTo.FlowEditor.Models
{
    [Serializable]
    public class ExecutionHistoryEntry : BindableBase
    {
        public DateTime Timestamp { get; }
        /// <summary>
        /// Uses 24-hour time; the full variant adds milliseconds, for example 14:05:09.123.
        /// </summary>
        public string TimestampText => Timestamp.ToString("HH:mm:ss");
        public string FullTimestampText => Timestamp.ToString("HH:mm:ss.fff");

        private ObservableCollection<ResultItem> _results;
        public ObservableCollection<ResultItem> Results { get => _results; set => SetProperty(ref _results, value); }

        public ExecutionHistoryEntry(DateTime timestamp, ObservableCollection<ResultItem> results)
        {
            Timestamp = timestamp;
            // Assigned to the field directly, so no change notification fires during construction.
            _results = results;
        }
    }
}
