using System.Windows;
using BelreTo.FlowEditor;
using BelreTo.FlowEngine.Execution;

namespace FlowEditorHost
{
    public partial class MainWindow : Window
    {
        private const string ProductName = "示例产品";
        private readonly FlowEditorShellViewModel _shell = new FlowEditorShellViewModel();

        public MainWindow()
        {
            InitializeComponent();
            if (!ProductManager.Instance.GetProductList().Contains(ProductName))
                ProductManager.Instance.CreateProduct(ProductName);
            ProductManager.Instance.SwitchProduct(ProductName, _shell);
            FlowRunner.Instance.LoadRunProduct(ProductName);
            Shell.DataContext = _shell;
            LogList.ItemsSource = RunStatistics.Instance.Logs;
        }

        private void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            if (ProductManager.Instance.SaveAllFlows(ProductName, _shell.FlowTabs))
                _shell.MarkAllClean();
        }

        private async void RunOnce_Click(object sender, RoutedEventArgs e) => await FlowRunner.Instance.RunOnceAsync();

        private async void RunLoop_Click(object sender, RoutedEventArgs e) => await FlowRunner.Instance.RunLoopAsync();

        private void Stop_Click(object sender, RoutedEventArgs e) => FlowRunner.Instance.Stop();
    }
}
