/*
 * Runs the flows of one loaded product, separate from the editor. It loads the product's flows
 * into its own tab list bound to ResultRegistry.Main. It then executes every main-triggered flow
 * once, or in independent loops, and heartbeat data from communication devices can start single
 * runs. A lock-guarded running flag and a volatile draining flag let only one run be prepared or
 * active at a time. Each run keeps the tab list it started with, so if a product is loaded
 * mid-run, that run's finally block releases the old list. Outcomes and logs go to RunStatistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BelreTo.Communication;
using BelreTo.Communication.Config;
using BelreTo.Communication.Interfaces;
using BelreTo.FlowEditor;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;

namespace BelreTo.FlowEngine.Execution
{
    /// <summary>
    /// 运行引擎 ── 作用域只限“单产品运行流程集”，与编辑器解耦。
    ///
    /// 运行引擎持有自己的“运行流程集”（RunTabs）：
    ///   1. 运行区切换产品 = 主动加载（LoadRunProduct）；
    ///   2. 运行流程的结果写入 ResultRegistry.Main；
    ///   3. 支持单次运行、循环运行与心跳触发（心跳触发走 RunOnceAsync）。
    /// </summary>
    public class FlowRunner
    {
        /// <summary>
        /// Created on first access. The constructor is private, so Instance is the only way to
        /// obtain a runner.
        /// </summary>
        private static FlowRunner _instance;
        public static FlowRunner Instance => _instance ?? (_instance = new FlowRunner());

        // ── 运行流程集（与编辑器完全解耦）──────────────────────
        /// <summary>当前运行产品的流程集合。</summary>
        public List<FlowTabItem> RunTabs { get; private set; } = new List<FlowTabItem>();
        /// <summary>当前加载的运行产品名。</summary>
        public string RunProductName { get; private set; } = "";

        private FlowRunner() { }

        // ── 对外协作者 ─────────────────────────────────────
        public CommunicationManager Communication { get; set; }

        // ── 运行态 ─────────────────────────────────────────
        private readonly object _sync = new object();
        /// <summary>
        /// Holds the current run's token source. It is created once a run has claimed the slot, and
        /// it is disposed and set to null in that run's finally block, so Stop only cancels
        /// something while a run is active.
        /// </summary>
        private CancellationTokenSource _runCts;
        /// <summary>
        /// Read and written only under _sync, through IsRunning.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Checked together with IsRunning so a new run cannot start while the previous run's flow
        /// sessions are still being released; also held while a run is being prepared, so two
        /// callers arriving together cannot both start.
        /// </summary>
        private volatile bool _draining;   // 本次运行的流程会话尚未释放
        public bool IsRunning
        {
            get { lock (_sync) { return _isRunning; } }
            // RunStateChanged is raised only when the value actually changes, and outside the
            // lock, so handlers never run while _sync is held. When Stop clears the flag and the
            // run's finally clears it again, only the first clear raises the event.
            private set
            {
                bool changed;
                lock (_sync) { changed = _isRunning != value; _isRunning = value; }
                if (changed) RunStateChanged?.Invoke();
            }
        }

        // ── 运行状态事件 ──────────────────────────────────
        public event Action RunStateChanged;
        public event Action<string> ProductLoaded;      // 参数: productName
        public event Action RunCompleted;
        public event Action RunTabsRefreshed;

        // ==================== 产品加载 ====================

        /// <summary>
        /// 主动加载指定产品到运行区（不依赖编辑区）。
        /// 会终止正在运行的流程，释放旧的 RunTabs 并重新加载运行流程集。
        /// </summary>
        public bool LoadRunProduct(string productName)
        {
            // A blank name returns false before anything is stopped or released.
            if (string.IsNullOrWhiteSpace(productName)) return false;
            // Cancels any run first. A run still winding down keeps using its tabs, so it releases
            // them itself when it ends instead of having them disposed here.
            Stop();

            // Swaps in an empty list first. While a run is draining, its finally block sees that
            // RunTabs differs from its own list and disposes the old list there instead.
            var oldTabs = RunTabs;
            RunTabs = new List<FlowTabItem>();
            if (!_draining) ProductManager.DisposeFlowTabs(oldTabs);

            // The product is loaded and RunProductName is set before RefreshRunTabs, because
            // RefreshRunTabs reads that name.
            ProductManager.Instance.LoadProductToRun(productName);
            RunProductName = productName;

            // At this point RunTabs is the empty list created above, so RefreshRunTabs has nothing
            // further to dispose.
            RefreshRunTabs();

            RunStatistics.Instance.Log($"运行产品已加载: {productName}（{RunTabs.Count} 个流程）");
            ProductLoaded?.Invoke(productName);
            return true;
        }

        /// <summary>
        /// 重新加载当前运行产品的流程集合（绑定到 Main registry），并释放旧的流程集合。
        /// </summary>
        private void RefreshRunTabs()
        {
            // Clears the registry before new flows are bound to it, so no results from the
            // previous set remain.
            ResultRegistry.Main.ClearAllFlows();

            var oldTabs = RunTabs;
            RunTabs = ProductManager.Instance.LoadAllFlows(RunProductName, ResultRegistry.Main);

            // An empty or null old list is not passed to DisposeFlowTabs.
            if (oldTabs != null && oldTabs.Count > 0)
                ProductManager.DisposeFlowTabs(oldTabs);

            RunTabsRefreshed?.Invoke();
            // The stamp is taken after loading, so RefreshRunTabsIfChanged skips reloads until the
            // product's stamp changes.
            _runTabsStamp = ProductManager.Instance.GetProductFlowStamp(RunProductName);
        }

        /// <summary>
        /// 上次刷新运行流程集时的产品流程戳。
        /// </summary>
        private string _runTabsStamp;

        /// <summary>
        /// 若运行流程集为空或产品流程戳已变化，则重新加载运行流程集。
        /// </summary>
        private void RefreshRunTabsIfChanged()
        {
            var stamp = ProductManager.Instance.GetProductFlowStamp(RunProductName);
            var tabsEmpty = RunTabs == null || RunTabs.Count == 0;
            // Reloads only when the list is empty or the stamp differs. For example, with "A"
            // stored, the product's stamp becoming "B" triggers a reload, while "A" again keeps
            // the current tabs.
            if (!tabsEmpty && stamp == _runTabsStamp) return;

            RefreshRunTabs();
        }

        // ==================== 运行入口 ====================

        /// <summary>运行一次：并发执行全部主流程，全部成功才算成功。</summary>
        public async Task<bool> RunOnceAsync()
        {
            // A heartbeat arriving mid-run is dropped here rather than queued. The check and the
            // claim share the lock, so of two heartbeats arriving together only one goes on.
            lock (_sync)
            {
                // Setting _draining inside the lock is the claim. A second caller sees it and gets
                // false before any tabs are touched.
                if (_isRunning || _draining) return false;
                _draining = true;
            }
            // Single runs reload only when something changed, whereas RunLoopAsync always reloads.
            RefreshRunTabsIfChanged();
            var runTabs = RunTabs;

            var mains = runTabs.Where(t => t.TriggerType == TriggerType.MainFlow).ToList();
            // With no main flows, the claim is released and false is returned without recording
            // any statistics or raising events.
            if (mains.Count == 0)
            {
                _draining = false;
                RunStatistics.Instance.Log("未加载运行产品或产品中没有主流程");
                return false;
            }

            // IsRunning is set before _draining is cleared, so there is no moment when a new
            // caller would find both flags false.
            IsRunning = true;
            _draining = false;
            _runCts = new CancellationTokenSource();

            var success = false;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                RunStatistics.Instance.Log("开始运行...");
                // All main flows start together and share one token, and WhenAll waits for every
                // one of them.
                var tasks = mains.Select(t => ExecuteTabAsync(t, _runCts.Token)).ToArray();
                var results = await Task.WhenAll(tasks);
                // The run counts as a success only if every flow returned true. For example, two
                // flows returning true and false make the run NG.
                success = results.All(r => r);
            }
            finally
            {
                sw.Stop();
                _runCts?.Dispose();
                _runCts = null;
                // A product loaded while this run wound down left the run's tabs to be released here.
                if (RunTabs != runTabs) ProductManager.DisposeFlowTabs(runTabs);
                _draining = false;
                IsRunning = false;
                // Statistics are recorded in finally, so a cancelled or throwing run is still
                // counted, as NG when WhenAll threw.
                RunStatistics.Instance.AddRun(success, sw.ElapsedMilliseconds);
                // RunCompleted fires after IsRunning is already false, so handlers may start a new
                // run.
                RunCompleted?.Invoke();
            }
            return success;
        }

        /// <summary>
        /// 循环模式：每个主流程独立反复执行，各自按自己的间隔等待。
        /// 全部流程循环在用户点击停止后结束，本方法才返回。
        /// </summary>
        public async Task RunLoopAsync()
        {
            lock (_sync)
            {
                if (_isRunning || _draining) return;
                _draining = true;
            }
            // Loop mode always rebuilds the tabs, even when the product stamp is unchanged.
            RefreshRunTabs();
            var runTabs = RunTabs;

            var mains = runTabs.Where(t => t.TriggerType == TriggerType.MainFlow).ToList();
            if (mains.Count == 0)
            {
                _draining = false;
                RunStatistics.Instance.Log("未加载运行产品或产品中没有主流程");
                return;
            }

            IsRunning = true;
            _draining = false;
            _runCts = new CancellationTokenSource();
            var token = _runCts.Token;

            RunStatistics.Instance.Log("开始循环运行（点击停止按钮结束）...");
            try
            {
                // Each main flow loops on its own schedule. The await ends only after every loop
                // has exited, which happens once the token is cancelled.
                var loopTasks = mains.Select(tab => RunSingleTabLoopAsync(tab, token)).ToList();
                await Task.WhenAll(loopTasks);
            }
            finally
            {
                // Unlike RunOnceAsync, nothing is recorded here, because each loop iteration
                // records its own run.
                _runCts?.Dispose();
                _runCts = null;
                if (RunTabs != runTabs) ProductManager.DisposeFlowTabs(runTabs);
                _draining = false;
                IsRunning = false;
                RunStatistics.Instance.Log("运行已停止");
                RunCompleted?.Invoke();
            }
        }

        /// <summary>一个主流程的独立循环（每次执行单独计时并计入统计）。</summary>
        private async Task RunSingleTabLoopAsync(FlowTabItem tab, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var ok = await ExecuteTabAsync(tab, token);
                sw.Stop();

                // A run that ends after cancellation is not counted.
                if (token.IsCancellationRequested) break;

                RunStatistics.Instance.AddRun(ok, sw.ElapsedMilliseconds);

                // The wait is at least 1 ms because the FlowTabItem setter clamps it. For example,
                // with an interval of 10 ms and a 40 ms run, the next run starts about 50 ms after
                // the previous one began. Cancelling during the wait throws, which ends the loop.
                try { await Task.Delay(tab.LoopIntervalMs, token); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Stop may be called from any thread; it clears IsRunning at once, while the running
        /// method's finally block clears it again later. A run still winding down is marked as
        /// draining until that finally block clears it.
        /// </summary>
        public void Stop()
        {
            // _runCts is null when no run is active, so this is a no-op when idle.
            _runCts?.Cancel();
            // A run that was active is marked as draining until its finally block finishes, which
            // keeps LoadRunProduct from disposing tabs that are still in use.
            if (IsRunning) _draining = true;
            IsRunning = false;
            // Failures while clearing the registry are swallowed, so Stop always reaches the
            // collection below.
            try { ResultRegistry.Main.ClearAllFlows(); } catch { }
            // 强制回收一轮，释放已取消流程残留的对象。
            GC.Collect(2, GCCollectionMode.Forced, true);
            // Waiting for finalizers and collecting again also reclaims objects that were only
            // released by finalizers during the first pass.
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Forced, true);
        }

        /// <summary>
        /// Uses the first tab with that name and runs it without a token. It neither checks nor
        /// sets IsRunning or _draining, and it records no statistics.
        /// </summary>
        public async Task<bool> RunFlowByNameAsync(string flowName)
        {
            var tab = RunTabs.FirstOrDefault(t => t.Name == flowName);
            if (tab == null) { AppLogger.Warning($"运行流程不存在: {flowName}", "FlowRunner"); return false; }
            return await ExecuteTabAsync(tab, CancellationToken.None);
        }

        // ==================== 单流程执行 ====================

        private async Task<bool> ExecuteTabAsync(FlowTabItem tab, CancellationToken token)
        {
            // A missing tab or graph counts as a failed flow.
            if (tab?.Graph == null) return false;

            var editorVm = tab.EditorVm;
            SetEditorRunning(editorVm, true);

            try
            {
                // A new executor is created for every execution. The result comes from the
                // ExecutionCompleted event, so awaiting tcs.Task ends only once that event has
                // been raised. TrySetResult ignores any later raise.
                var executor = new FlowExecutor(tab.Graph);
                var tcs = new TaskCompletionSource<bool>();
                executor.ExecutionCompleted += ok => tcs.TrySetResult(ok);

                await executor.ExecuteAsync(token);
                return await tcs.Task;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into false, so one flow throwing does not
                // fault WhenAll in the callers.
                AppLogger.Error($"流程执行异常: {tab.Name}", ex, "FlowRunner");
                return false;
            }
            finally
            {
                // The editor's running flag is cleared even when the flow failed or threw.
                SetEditorRunning(editorVm, false);
            }
        }

        private static void SetEditorRunning(FlowEditorViewModel editorVm, bool running)
        {
            if (editorVm == null) return;
            // Dispatcher.Invoke is synchronous, so the calling thread waits until the UI thread
            // has set the flag. With no Application, nothing is set.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                editorVm.IsRunning = running;
            });
        }

        // ==================== 心跳监听（复用 GlobalVariableManager.LoadGlobalEventConfig）====================

        /// <summary>启动心跳订阅，数据到达即触发 RunOnceAsync。</summary>
        public void StartHeartbeat()
        {
            // Removes earlier subscriptions first, so calling this twice does not attach duplicate
            // handlers.
            StopHeartbeat();
            var config = GlobalVariableManager.LoadGlobalEventConfig();

            foreach (var hb in config.Heartbeats)
            {
                if (hb == null || !hb.Enabled) continue;
                var device = FindDevice(hb);
                if (device == null)
                {
                    AppLogger.Warning($"心跳设备未找到: {hb.DeviceName}", "FlowRunner");
                    continue;
                }

                // The handler ignores the sender and the data and only captures hb, so any
                // received data counts as a heartbeat.
                Action<object, string> handler = (s, data) => OnHeartbeatData(hb);
                device.DataReceivedEvent += handler;
                // The exact delegate instance is stored per device id, because StopHeartbeat needs
                // that same instance to unsubscribe.
                lock (_sync)
                {
                    if (!_subscriptions.TryGetValue(device.Id, out var set))
                    {
                        set = new List<Action<object, string>>();
                        _subscriptions[device.Id] = set;
                    }
                    set.Add(handler);
                }
            }

            // Reports the number of distinct devices, not of heartbeat entries.
            AppLogger.Info($"心跳监听已启动，订阅 {_subscriptions.Count} 个设备", "FlowRunner");
        }

        public void StopHeartbeat()
        {
            lock (_sync)
            {
                foreach (var kv in _subscriptions)
                {
                    // Each device is looked up again by id. Ids that no longer resolve, or any id
                    // when Communication is null, are skipped, but their entries are still cleared
                    // below.
                    var device = Communication?.Get(kv.Key);
                    if (device == null) continue;
                    foreach (var h in kv.Value) device.DataReceivedEvent -= h;
                }
                _subscriptions.Clear();
                // Clearing the timestamps means the first heartbeat after a restart triggers
                // immediately.
                _lastTrigger.Clear();
            }
        }

        /// <summary>
        /// Last trigger time per heartbeat, keyed by hb.DeviceId as text and guarded by _sync.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastTrigger = new Dictionary<string, DateTime>();
        private readonly Dictionary<Guid, List<Action<object, string>>> _subscriptions = new Dictionary<Guid, List<Action<object, string>>>();

        /// <summary>
        /// Throttles per device. With IntervalMs 500 and data arriving at 0, 200 and 600 ms, runs
        /// are requested at 0 and 600 ms only. RunOnceAsync still drops a request if a run is
        /// active.
        /// </summary>
        private async void OnHeartbeatData(HeartbeatConfig hb)
        {
            if (hb == null || !hb.Enabled) return;
            var now = DateTime.Now;
            lock (_sync)
            {
                var key = hb.DeviceId.ToString();
                // The timestamp is only updated when a trigger passes the throttle, so dropped
                // data never extends the wait.
                if (_lastTrigger.TryGetValue(key, out var last) && (now - last).TotalMilliseconds < hb.IntervalMs) return;
                _lastTrigger[key] = now;
            }
            await RunOnceAsync();
        }

        private ICommunication FindDevice(HeartbeatConfig hb)
        {
            if (Communication == null) return null;
            // The id is tried first, unless it is Guid.Empty. Otherwise, or when the id is not
            // found, the lookup falls back to the device name, and with neither available it
            // returns null.
            if (hb.DeviceId != Guid.Empty)
            {
                var byId = Communication.Get(hb.DeviceId);
                if (byId != null) return byId;
            }
            if (!string.IsNullOrWhiteSpace(hb.DeviceName)) return Communication.GetByName(hb.DeviceName);
            return null;
        }
    }
}
