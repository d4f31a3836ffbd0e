/*
 * Counts runs, OK, NG and the last cycle time with Interlocked, and exposes the yield, UPH and CT
 * text derived from those counts for the run view. It also keeps a short run log. Log writes each
 * message to AppLogger and appends it to a capped observable list on the UI thread. AddRun and
 * Reset update the counters and then raise change notifications for every counter and derived
 * text.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;

namespace BelreTo.FlowEngine.Execution
{
    /// <summary>
    /// 运行期统计 + 运行日志单例。
    /// 提供运行界面的 OK/NG/UPH/良率/CT/运行日志，并把日志写入 AppLogger。
    /// 所有 UI 写入均切换到 UI 线程，便于运行线程直接调用。
    /// </summary>
    public class RunStatistics : BindableBase
    {
        /// <summary>
        /// The one instance, created eagerly; the constructor is private.
        /// </summary>
        public static RunStatistics Instance { get; } = new RunStatistics();

        private long _totalCount;
        private long _okCount;
        private long _ngCount;
        private long _cycleMs;

        private RunStatistics()
        {
            Logs = new ObservableCollection<RunLogEntry>();
        }

        /// <summary>运行日志（仅保留最近 200 条）。</summary>
        public ObservableCollection<RunLogEntry> Logs { get; }

        /// <summary>
        /// TotalCount drives YieldText. For example, 37 OK out of 40 runs shows 92.5%, and 0 runs
        /// shows --.
        /// </summary>
        public long TotalCount => Interlocked.Read(ref _totalCount);
        public long OkCount => Interlocked.Read(ref _okCount);
        public long NgCount => Interlocked.Read(ref _ngCount);
        /// <summary>
        /// This is only the last run's time, not an average. For example, 1500 ms gives UPH 2400
        /// and CT 1.50s, and 0 shows -- for both.
        /// </summary>
        public long CycleTimeMs => Interlocked.Read(ref _cycleMs);

        /// <summary>良率 = OK / 总数。</summary>
        public string YieldText => TotalCount == 0 ? "--" : ((OkCount * 100.0) / TotalCount).ToString("F1") + "%";

        /// <summary>UPH = 3600×1000 / 周期(ms)。</summary>
        public string UphText => CycleTimeMs > 0 ? Math.Round(3600000d / CycleTimeMs).ToString("F0") : "--";

        /// <summary>周期秒数显示（CT）。</summary>
        public string CtText => CycleTimeMs > 0 ? (CycleTimeMs / 1000.0).ToString("F2") + "s" : "--";

        /// <summary>记录一次运行结果并刷新统计。</summary>
        public void AddRun(bool success, long cycleMs)
        {
            // Each counter is updated on its own, so a reader between these calls can briefly see
            // TotalCount ahead of OkCount + NgCount.
            Interlocked.Increment(ref _totalCount);
            if (success) Interlocked.Increment(ref _okCount);
            else Interlocked.Increment(ref _ngCount);
            // Overwrites the previous cycle time, so concurrent loop runs leave whichever finished
            // last.
            Interlocked.Exchange(ref _cycleMs, cycleMs);
            RaiseCountersChanged();
            Log((success ? "OK" : "NG") + $"  周期 {cycleMs}ms");
        }

        public void Reset()
        {
            // Resets the counters and clears the log. Then "统计已清零" is logged, so the log is left
            // with that one entry.
            Interlocked.Exchange(ref _totalCount, 0);
            Interlocked.Exchange(ref _okCount, 0);
            Interlocked.Exchange(ref _ngCount, 0);
            Interlocked.Exchange(ref _cycleMs, 0);
            OnUi(() => Logs.Clear());
            RaiseCountersChanged();
            Log("统计已清零");
        }

        public void Log(string message)
        {
            AppLogger.Info(message, "运行");
            OnUi(() =>
            {
                // A null message is logged as empty text. Entries are trimmed from the oldest end,
                // so at most 200 remain.
                Logs.Add(new RunLogEntry(DateTime.Now, message ?? ""));
                while (Logs.Count > 200) Logs.RemoveAt(0);
            });
        }

        private void RaiseCountersChanged()
        {
            // The derived texts have no setters, so they are raised explicitly alongside the
            // counters.
            RaisePropertyChanged(nameof(TotalCount));
            RaisePropertyChanged(nameof(OkCount));
            RaisePropertyChanged(nameof(NgCount));
            RaisePropertyChanged(nameof(CycleTimeMs));
            RaisePropertyChanged(nameof(YieldText));
            RaisePropertyChanged(nameof(UphText));
            RaisePropertyChanged(nameof(CtText));
        }

        /// <summary>
        /// Runs inline when there is no Application or when already on the UI thread. Otherwise,
        /// Invoke blocks the caller until the UI thread has run the action.
        /// </summary>
        private static void OnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        }
    }

    /// <summary>运行日志一行。</summary>
    public class RunLogEntry
    {
        public RunLogEntry(DateTime time, string message)
        {
            Time = time;
            Message = message;
        }

        public DateTime Time { get; }
        public string Message { get; }
        /// <summary>
        /// 24-hour time with seconds, without the date.
        /// </summary>
        public string TimeText => Time.ToString("HH:mm:ss");
    }
}
