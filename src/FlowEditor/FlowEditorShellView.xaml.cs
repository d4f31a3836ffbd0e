/*
 * Routes mouse gestures on flow tabs to the shell view model's commands, and creates that view
 * model on load if the DataContext did not already supply one. A left click activates a tab, a
 * double-click renames it, the close button closes it, and a right-click activates the tab and
 * builds a context menu. In read-only mode, renaming and closing are swallowed and the editing
 * menu items are disabled, while export stays enabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelreTo.FlowEngine.Execution;

namespace BelreTo.FlowEditor
{
    public partial class FlowEditorShellView : UserControl
    {
        private FlowEditorShellViewModel _vm;

        public FlowEditorShellView()
        {
            InitializeComponent();
            // The DataContext is read on Loaded rather than in the constructor, so a context
            // assigned or inherited after construction is picked up.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // _vm stays null until Loaded runs, which is why every handler below goes through ?.
            // or a null check.
            _vm = DataContext as FlowEditorShellViewModel;
            if (_vm == null)
            {
                _vm = new FlowEditorShellViewModel();
                DataContext = _vm;
            }
        }

        // ========== Tab 点击切换 ==========
        private void TabItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement fe && fe.DataContext is FlowTabItem tab)
            {
                // A double-click's first click already arrived with ClickCount 1 and activated the
                // tab through the else branch, so this branch only has to rename.
                if (e.ClickCount == 2)
                {
                    if (_vm?.IsReadOnly == true) { e.Handled = true; return; }
                    _vm?.RenameFlowCommand.Execute(tab);
                    e.Handled = true;
                }
                else if (_vm != null && _vm.ActiveTab != tab)
                {
                    _vm.ActiveTab = tab;
                }
            }
        }

        // ========== Tab 关闭按钮 ==========
        private void TabClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Handled is set before the read-only check, so even a blocked close never bubbles up
            // and activates the tab.
            e.Handled = true; // 阻止冒泡到 Tab 点击
            if (_vm?.IsReadOnly == true) return;
            if (sender is System.Windows.FrameworkElement fe && fe.DataContext is FlowTabItem tab)
            {
                _vm?.CloseFlowCommand.Execute(tab);
            }
        }

        // ========== Tab 右键菜单 ==========
        private void TabItem_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement fe && fe.DataContext is FlowTabItem tab)
            {
                // Activating the clicked tab first makes import and export, which act on the
                // active editor, target this tab.
                if (_vm != null && _vm.ActiveTab != tab)
                    _vm.ActiveTab = tab;
                bool ro = _vm?.IsReadOnly == true;

                // A fresh menu is built on every right-click, and each lambda captures this tab.
                var menu = new ContextMenu();

                var miProps = new MenuItem { Header = "属性设置", IsEnabled = !ro };
                miProps.Click += (s, args) => _vm?.OpenTabPropertiesCommand.Execute(tab);
                menu.Items.Add(miProps);
                menu.Items.Add(new Separator());

                var miRename = new MenuItem { Header = "重命名", IsEnabled = !ro };
                miRename.Click += (s, args) => _vm?.RenameFlowCommand.Execute(tab);
                menu.Items.Add(miRename);

                menu.Items.Add(new Separator());

                var miImport = new MenuItem { Header = "导入流程...", IsEnabled = !ro };
                miImport.Click += (s, args) => _vm?.ImportFlowCommand.Execute();
                menu.Items.Add(miImport);

                // Export has no IsEnabled binding, so it stays usable in read-only mode.
                var miExport = new MenuItem { Header = "导出流程..." };
                miExport.Click += (s, args) => _vm?.ExportFlowCommand.Execute();
                menu.Items.Add(miExport);

                menu.IsOpen = true;
                e.Handled = true;
            }
        }
    }
}
