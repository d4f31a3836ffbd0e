/*
 * Keeps the list of open flow tabs, which is owned by PluginLoader.Instance and shared with it,
 * tracks which tab is active, and switches between editing and run monitoring. While editing, tabs
 * are added, closed and renamed. Structural edits are recorded in _structureChanged next to each
 * editor's dirty flag, and saving goes through ProductManager. Entering monitor mode replaces
 * FlowTabs with FlowRunner's run tabs and turns on IsReadOnly. Exiting disposes the edit tabs and
 * reloads the product's flows from disk. While monitoring, FlowRunner's RunTabsRefreshed event
 * re-attaches each newly published set of tabs.
 */
using System.Collections.ObjectModel;
using System.Linq;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEditor.Services;
using BelreTo.FlowEngine;
using BelreTo.FlowEngine.Execution;
using Prism.Commands;
using Prism.Mvvm;

namespace BelreTo.FlowEditor
{
    public class FlowEditorShellViewModel : BindableBase
    {
        // ========== 每个流程 Tab 持有自己的 FlowGraph ==========
        public ObservableCollection<FlowTabItem> FlowTabs => PluginLoader.Instance.FlowTabs;

        /// <summary>
        /// Backing field for ActiveTab; the setter keeps each tab's IsActive flag consistent with
        /// it.
        /// </summary>
        private FlowTabItem _activeTab;
        public FlowTabItem ActiveTab
        {
            get => _activeTab;
            set
            {
                // Only a real change clears the old tab, re-marks the new one and refreshes
                // ActiveEditorVm; reassigning the same tab leaves it active.
                if (_activeTab != null && _activeTab != value) _activeTab.IsActive = false;
                // SetProperty returns false when the value is unchanged, so the steps below only
                // run on a real switch.
                if (SetProperty(ref _activeTab, value))
                {
                    if (_activeTab != null) _activeTab.IsActive = true;
                    // ActiveEditorVm is derived from ActiveTab, so its change notification has to
                    // be raised by hand.
                    RaisePropertyChanged("ActiveEditorVm");
                    // The ?. is needed because the constructor sets ActiveTab before
                    // ImportFlowCommand is created.
                    ImportFlowCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>当前活跃流程的编辑器 ViewModel（供工具栏绑定）</summary>
        public FlowEditorViewModel ActiveEditorVm => ActiveTab?.EditorVm;

        // ========== 方案级别控制 ==========

        /// <summary>
        /// 方案只读模式（运行产品方案查看模式）
        /// 方案编辑器和流程编辑器任何时候都不允许修改
        /// </summary>
        private bool _isReadOnly;
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                // Propagation happens only on a change; setting the same value again does not
                // re-apply it to the tabs.
                if (SetProperty(ref _isReadOnly, value))
                {
                    ApplyReadOnlyToTabs();
                    // The import command's CanExecute reads IsReadOnly, so it must be re-queried
                    // here.
                    ImportFlowCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        private bool _isMonitorMode;
        /// <summary>
        /// True = 处于运行监控模式，进入监控时同时设置 IsReadOnly=true。
        /// </summary>
        public bool IsMonitorMode
        {
            get => _isMonitorMode;
            // The private setter means only this class moves in or out of monitor mode.
            private set => SetProperty(ref _isMonitorMode, value);
        }

        public DelegateCommand ToggleMonitorCommand { get; }

        private bool _isMonitorOptionAvailable;
        /// <summary>
        /// 监控选项可用：当前编辑产品 == 运行中的产品且流程正在运行。
        /// 由 ApplyMonitorAvailability 自动维护。
        /// </summary>
        public bool IsMonitorOptionAvailable
        {
            get => _isMonitorOptionAvailable;
            private set => SetProperty(ref _isMonitorOptionAvailable, value);
        }

        /// <summary>将 _isReadOnly 同步到所有 FlowTab 的编辑器</summary>
        public void ApplyReadOnlyToTabs()
        {
            // Tabs without an EditorVm are skipped.
            foreach (var tab in FlowTabs)
                tab.EditorVm?.SetReadOnly(_isReadOnly);
        }
        /// <summary>
        /// Set by AddFlow, CloseFlow and RenameFlow, and cleared only by MarkAllClean.
        /// </summary>
        private bool _structureChanged; // Tab 增删/重命名

        /// <summary>检查是否有任意 Tab 中的未保存修改</summary>
        public bool HasUnsavedChanges =>
            _structureChanged || FlowTabs.Any(t => t.EditorVm != null && t.EditorVm.IsDirty);

        /// <summary>标记所有 Tab 为已保存状态</summary>
        public void MarkAllClean()
        {
            _structureChanged = false;
            foreach (var tab in FlowTabs)
                tab.EditorVm?.MarkClean();
        }

        // ========== 命令 ==========
        public DelegateCommand AddFlowCommand { get; }
        public DelegateCommand<FlowTabItem> CloseFlowCommand { get; }
        public DelegateCommand<FlowTabItem> RenameFlowCommand { get; }
        public DelegateCommand<FlowTabItem> OpenTabPropertiesCommand { get; }
        public DelegateCommand ImportFlowCommand { get; }
        public DelegateCommand ExportFlowCommand { get; }

        public FlowEditorShellViewModel()
        {
            // FlowTabs is the shared PluginLoader list, so it can already hold tabs when this view
            // model is created; otherwise a default first tab guarantees at least one.
            if (FlowTabs.Count == 0)
            {
                var firstFlow = new FlowTabItem("流程1");
                FlowTabs.Add(firstFlow);
                ActiveTab = firstFlow;
            }
            else
            {
                // 已有流程时激活第一个流程
                ActiveTab = FlowTabs[0];
            }

            AddFlowCommand = new DelegateCommand(AddFlow);
            CloseFlowCommand = new DelegateCommand<FlowTabItem>(CloseFlow);
            // A lambda is used because RenameFlow's optional second parameter stops the method
            // group from converting to an Action of one argument.
            RenameFlowCommand = new DelegateCommand<FlowTabItem>(tab => RenameFlow(tab));
            OpenTabPropertiesCommand = new DelegateCommand<FlowTabItem>(OpenTabProperties);
            // CanExecute is re-evaluated whenever the ActiveTab or IsReadOnly setters raise
            // RaiseCanExecuteChanged.
            ImportFlowCommand = new DelegateCommand(
                () => { ActiveEditorVm?.ImportFlowCommand?.Execute(); },
                () => ActiveEditorVm != null && !IsReadOnly);
            // Export has no CanExecute, so it stays available while read-only.
            ExportFlowCommand = new DelegateCommand(
                () => { ActiveEditorVm?.ExportFlowCommand?.Execute(); });

            ToggleMonitorCommand = new DelegateCommand(ToggleMonitor);
            FlowRunner.Instance.RunTabsRefreshed += OnRunTabsRefreshed;
        }

        // ========== 运行监控模式 ==========
        private void ToggleMonitor()
        {
            if (IsMonitorMode) ExitMonitor();
            else EnterMonitor();
        }

        private void EnterMonitor()
        {
            // Monitoring needs a running flow with at least one run tab.
            if (!FlowRunner.Instance.IsRunning || FlowRunner.Instance.RunTabs.Count == 0)
            {
                DialogHelper.Info("当前没有正在运行的流程，无法监控");
                return;
            }

            string current = ProductManager.Instance.CurrentProductName;
            // The comparison is ordinal. When the product being edited differs from the running
            // one, unsaved work is offered for saving and then the product is switched; answering
            // no proceeds without saving.
            if (!string.Equals(current, FlowRunner.Instance.RunProductName, System.StringComparison.Ordinal))
            {
                if (HasUnsavedChanges)
                {
                    bool save = DialogHelper.ConfirmYesNo("切换到运行产品需先保存当前方案，是否保存？", "保存确认");
                    if (save) SaveAllModifiedTabs();
                }
                ProductManager.Instance.SwitchProduct(FlowRunner.Instance.RunProductName, this);
            }
            else
            {
                if (HasUnsavedChanges)
                {
                    bool save = DialogHelper.ConfirmYesNo("进入监控前是否保存当前修改？", "保存确认");
                    if (save) SaveAllModifiedTabs();
                }
            }

            // Run tabs are attached before IsReadOnly is set. If IsReadOnly was already true, the
            // setter does not propagate, but AttachRunTabs has already applied the value to the
            // new tabs.
            AttachRunTabs();
            IsMonitorMode = true;
            IsReadOnly = true;
        }

        private void ExitMonitor()
        {
            // IsReadOnly is cleared before the tabs are replaced, and the reloaded tabs are
            // created afterwards.
            IsMonitorMode = false;
            IsReadOnly = false;
            DetachAndReloadFromDisk();
        }

        /// <summary>
        /// 监控可用性跟随切换：当前产品==运行产品 且 流程正在运行，自动进入/退出监控。
        /// </summary>
        public void ApplyMonitorAvailability()
        {
            // Monitoring is available only when a product is open, its name matches the run
            // product ordinally, and the runner is running.
            bool available = !string.IsNullOrEmpty(ProductManager.Instance.CurrentProductName)
                          && string.Equals(ProductManager.Instance.CurrentProductName,
                                           FlowRunner.Instance.RunProductName, System.StringComparison.Ordinal)
                          && FlowRunner.Instance.IsRunning;
            IsMonitorOptionAvailable = available;

            // Any exception from entering or exiting resets both flags to editing mode and is
            // logged instead of being propagated.
            try
            {
                if (!available)
                {
                    if (IsMonitorMode) ExitMonitor();
                }
                else
                {
                    if (!IsMonitorMode)
                    {
                        // The flag is set before EnterMonitor is called.
                        IsMonitorMode = true;
                        EnterMonitor();
                    }
                }
            }
            catch (System.Exception ex)
            {
                IsMonitorMode = false;
                IsReadOnly = false;
                AppLogger.Error("ApplyMonitorAvailability 自动监控失败", ex, "FlowEditorShellViewModel");
            }
        }

        private void SaveAllModifiedTabs()
        {
            // 页签增删/重命名后整体保存（新增的流程写盘、已关闭或改名前的流程文件删除），否则只保存有修改的页签。
            if (_structureChanged)
                ProductManager.Instance.SaveAllFlows(ProductManager.Instance.CurrentProductName, FlowTabs);
            else
                foreach (var tab in FlowTabs)
                    if (tab.EditorVm != null && tab.EditorVm.IsDirty)
                        ProductManager.Instance.SaveFlow(ProductManager.Instance.CurrentProductName, tab);
            // Dirty flags and _structureChanged are cleared after either save path.
            MarkAllClean();
        }

        /// <summary>
        /// Disposes only those FlowTabs entries that are not also in FlowRunner's RunTabs, so run
        /// tabs shared with the runner survive. Failures are logged, not thrown.
        /// </summary>
        private void DisposeEditTabs()
        {
            try
            {
                var runTabs = FlowRunner.Instance.RunTabs;
                var editTabs = FlowTabs.Where(t => t != null && !runTabs.Contains(t)).ToList();
                if (editTabs.Count > 0)
                    ProductManager.DisposeFlowTabs(editTabs);
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("释放编辑态流程 Tab 失败", ex, "FlowEditorShellViewModel");
            }
        }

        private void AttachRunTabs()
        {
            // Disposal must happen before Clear, because after Clear the edit tabs are no longer
            // reachable from FlowTabs.
            DisposeEditTabs();
            ResultRegistry.Debug.ClearAllFlows();
            FlowTabs.Clear();
            // RunTabs is copied to a list before FlowTabs is refilled from it.
            foreach (var tab in System.Linq.Enumerable.ToList(FlowRunner.Instance.RunTabs))
                FlowTabs.Add(tab);
            // 新挂载的运行 Tab 沿用当前只读状态（监控中重新发布的 Tab 同样只读）。
            ApplyReadOnlyToTabs();
            // Activating the first run tab also refreshes ActiveEditorVm and the import command.
            if (FlowTabs.Count > 0) ActiveTab = FlowTabs[0];
        }

        private void DetachAndReloadFromDisk()
        {
            // The product name is read before anything is cleared. An empty name loads nothing and
            // falls through to the default tab.
            string product = ProductManager.Instance.CurrentProductName;
            // When leaving monitoring, the run tabs in FlowTabs are excluded from disposal by
            // DisposeEditTabs.
            DisposeEditTabs();
            ResultRegistry.Debug.ClearAllFlows();
            FlowTabs.Clear();
            if (!string.IsNullOrEmpty(product))
            {
                foreach (var tab in ProductManager.Instance.LoadAllFlows(product, null))
                    FlowTabs.Add(tab);
            }
            if (FlowTabs.Count == 0)
                FlowTabs.Add(new FlowTabItem("流程1"));
            // At least one tab exists here, so FirstOrDefault does not return null.
            ActiveTab = FlowTabs.FirstOrDefault();
        }

        /// <summary>
        /// Events that arrive outside monitor mode are ignored. Otherwise Invoke runs AttachRunTabs
        /// synchronously on the UI dispatcher, and nothing happens if there is no current
        /// Application.
        /// </summary>
        private void OnRunTabsRefreshed()
        {
            if (!IsMonitorMode) return;
            // 流程循环重启时 FlowRunner 发布了一套新的 Tabs，重新挂载到编辑器
            System.Windows.Application.Current?.Dispatcher.Invoke(AttachRunTabs);
        }

        // ========== Tab 操作 ==========

        public void AddFlow()
        {
            if (IsReadOnly) return; // 运行产品只读：禁止新增流程
            string newName = GetUniqueFlowName("流程");
            var newTab = new FlowTabItem(newName);
            // After the guard, IsReadOnly is false here, so the new editor starts editable.
            newTab.EditorVm?.SetReadOnly(IsReadOnly);
            FlowTabs.Add(newTab);
            ActiveTab = newTab;
            _structureChanged = true;
        }

        /// <summary>
        /// Appends the smallest counter not already used as a full tab name. For example, with tabs
        /// "流程1" and "流程2", this returns "流程3".
        /// </summary>
        private string GetUniqueFlowName(string baseName)
        {
            int i = 1;
            string name = baseName + i;
            while (FlowTabs.Any(t => t.Name == name))
            {
                i++;
                name = baseName + i;
            }
            return name;
        }

        public void CloseFlow(FlowTabItem tab)
        {
            // The last remaining tab can never be closed, and a null tab is ignored, both
            // silently.
            if (tab == null || FlowTabs.Count <= 1) return;
            if (IsReadOnly)
            {
                DialogHelper.Info("运行产品监控中，无法关闭流程");
                return;
            }

            // 若该流程有未保存修改，提醒用户
            if (tab.EditorVm != null && tab.EditorVm.IsDirty)
            {
                bool discard = DialogHelper.ConfirmYesNo(
                    $"流程 \"{tab.Name}\" 有未保存的修改，关闭后将丢失这些修改，确定关闭吗？",
                    "关闭流程");
                if (!discard) return;
            }

            // The index is captured before removal so a neighbour can be chosen afterwards.
            int closingIndex = FlowTabs.IndexOf(tab);
            FlowTabs.Remove(tab);

            // 更新活跃标签，确保索引有效
            if (ActiveTab == tab)
            {
                // Closing index 2 of three tabs leaves two, so Min(2, 1) selects the new last tab.
                // Closing index 0 selects the tab that slid into position 0.
                int safeIndex = System.Math.Min(closingIndex, FlowTabs.Count - 1);
                ActiveTab = FlowTabs[safeIndex];
            }
            _structureChanged = true;
        }

        /// <summary>用户通过对话框重命名流程。在 Tab 上双击或右键菜单触发。</summary>
        public void RenameFlow(FlowTabItem tab, string newName = null)
        {
            if (tab == null) return;
            if (IsReadOnly)
            {
                DialogHelper.Info("运行产品监控中，无法重命名流程");
                return;
            }

            // A caller that passes a name skips the dialog. An empty or whitespace dialog result
            // cancels the rename.
            if (newName == null)
            {
                // 弹出输入对话框
                newName = ShowRenameDialog(tab.Name);
                if (string.IsNullOrWhiteSpace(newName)) return;
            }

            // 确保不重名
            if (FlowTabs.Any(t => t != tab && t.Name == newName))
                newName = GetUniqueFlowName(newName);

            // The new name is copied to the tab, its graph and every node so they stay consistent.
            tab.Name = newName;
            tab.Graph.GraphName = newName;
            // 同步该流程所有节点的流程名
            foreach (var node in tab.Graph.Nodes)
            {
                node.FlowName = newName;
            }
            // Also sets the editor dirty so the rename counts as unsaved and is included in
            // saving; as a structure change the file under the old name is removed on save.
            tab.EditorVm?.MarkDirty();
            _structureChanged = true;
        }

        public void OpenTabProperties(FlowTabItem tab)
        {
            if (tab == null) return;
            if (IsReadOnly)
            {
                DialogHelper.Info("运行产品监控中，无法修改流程属性");
                return;
            }

            AppLogger.Info($"OpenTabProperties: {tab.Name} 当前 TriggerType={tab.TriggerType}", "OpenTabProperties");
            // The trigger type is logged before and after editing, and a confirmation is shown
            // only when the dialog returns true.
            bool ok = DialogHelper.EditProperties(tab, $"流程属性 - {tab.Name}");
            if (ok)
            {
                AppLogger.Info($"OpenTabProperties: {tab.Name} 修改后 TriggerType={tab.TriggerType}", "OpenTabProperties");
                DialogHelper.Info($"已更新流程属性: {tab.Name}");
            }
        }

        private string ShowRenameDialog(string currentName)
        {
            return DialogHelper.Input("流程名称", "重命名流程", currentName, "请输入...");
        }
    }
}
