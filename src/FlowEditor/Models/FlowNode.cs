using System;
using System.Collections.ObjectModel;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Plugins;

namespace BelreTo.FlowEditor.Models
{
    /// <summary>
    /// 流程节点：承载一个插件实例，节点名与流程名同步到插件模型。
    /// </summary>
    [Serializable]
    public class FlowNode : BindableBase
    {
        private string _nodeName;
        private string _flowName;
        private bool _isEnabled = true;

        public string NodeId { get; set; }

        public string NodeName
        {
            get => _nodeName;
            set
            {
                // 插件按模型上的名称写结果，节点改名时同步。
                if (SetProperty(ref _nodeName, value) && PluginModel?.GetModel is { } model) model.NodeName = value;
            }
        }

        /// <summary>插件显示名（组合插件为“组合模块”）。</summary>
        public string ToolName { get; set; }
        public string PluginId { get; set; }
        public NodeCategory Category { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        public string FlowId { get; set; }

        public string FlowName
        {
            get => _flowName;
            set
            {
                _flowName = value;
                if (PluginModel?.GetModel is { } model) model.FlowName = value;
            }
        }

        public IFlowNodePlugin PluginModel { get; set; }

        [field: NonSerialized]
        public ResultRegistry Registry { get; set; }

        [NonSerialized]
        private ObservableCollection<ResultItem> _resultItems = new ObservableCollection<ResultItem>();
        /// <summary>最近一次执行的结果树。</summary>
        public ObservableCollection<ResultItem> ResultItems
        {
            get => _resultItems;
            set => SetProperty(ref _resultItems, value);
        }

        [field: NonSerialized]
        public ObservableCollection<ExecutionHistoryEntry> ExecutionHistory { get; set; } = new ObservableCollection<ExecutionHistoryEntry>();

        /// <summary>
        /// 节点加载进某个流程图时调用：换新 NodeId，挂上流程身份与注册表，并交给插件模型。
        /// </summary>
        public void InitializeNode(string graphId, string graphName, ResultRegistry registry)
        {
            NodeId = Guid.NewGuid().ToString();
            FlowId = graphId;
            FlowName = graphName;
            Registry = registry;
            ResultItems ??= new ObservableCollection<ResultItem>();
            ExecutionHistory ??= new ObservableCollection<ExecutionHistoryEntry>();
            if (PluginModel == null) return;
            PluginModel.Registry = registry;
            var model = PluginModel.GetModel;
            if (model == null) return;
            model.ToolName = ToolName;
            model.NodeId = NodeId;
            model.PluginId = PluginId;
            model.FlowId = graphId;
            model.NodeName = NodeName;
        }
    }
}
