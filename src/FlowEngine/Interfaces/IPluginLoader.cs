/*
 * Declares the plugin loader contract: load plugins from a folder, then create instances and get
 * descriptors or info by display name. It also looks up flows, executors, plugin tools and
 * following nodes by flow name or id. Settable members expose editor state: the flow tab
 * collection, the current group graph, the parent group model and the selected node.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEditor.Plugins;
using BelreTo.FlowEngine.Execution;

namespace BelreTo.FlowEngine.Interfaces
{
    /// <summary>
    /// 插件加载器接口 — 扫描目录、实例化 IFlowNodePlugin、按流程名路由查询。
    /// </summary>
    public interface IPluginLoader
    {
        bool IsLoaded { get; }

        IReadOnlyList<PluginDescriptor> Descriptors { get; }

        ObservableCollection<FlowTabItem> FlowTabs { get; set; }

        FlowGraph SetGroupPluginModel { get; set; }

        BasePluginModel ParentGroupModel { get; set; }

        FlowNode SelectFlow { get; set; }

        void LoadFrom(string pluginsPath);

        IFlowNodePlugin CreateInstance(string displayName);

        PluginDescriptor GetDescriptor(string displayName);

        List<NodePluginInfo> GetAllPluginInfos();

        NodePluginInfo GetPluginInfo(string displayName);

        FlowTabItem GetFlowTab(string flowName);

        FlowExecutor GetFlowExecutor(string flowName);

        List<string> GetFlowNames();

        IFlowNodePlugin GetPluginTool(string flowName, string nodeId);

        List<FlowNode> IDGetNextPlugins(string flowId, string nodeId);

    }
}
