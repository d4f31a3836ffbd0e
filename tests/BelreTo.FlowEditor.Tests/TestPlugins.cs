/*
 * Supplies the test plugins and helpers used by the SDK tests. ValuePlugin outputs 值 as Input plus
 * Add and returns the status and branches its ValueModel holds. GroupPlugin is a group-shaped node
 * that always succeeds. Flows builds nodes, graphs, connections and products. Parallel runs are
 * disabled for the assembly because CancelOnRun, the logger event and ProductManager.Instance are
 * static and shared.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BelreTo.FlowEditor;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEditor.Plugins;
using PropertyGridLib.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelreTo.FlowEditor.Tests
{
    [Serializable]
    public class ValueModel : BasePluginModel
    {
        public FormulaBound<int> Input { get; set; } = new FormulaBound<int>();
        public int Add { get; set; } = 1;
        public NodeRunStatus Status { get; set; } = NodeRunStatus.Success;
        public List<string> Branches { get; set; }
        public bool InitFails { get; set; }
    }

    /// <summary>产出 值 = Input + Add；状态、分支由模型决定。</summary>
    [Serializable]
    [Plugin("Test.Value", PluginCategory.逻辑判断, typeof(ValueModel), NodeShape = NodeCategory.Decision, Description = "测试值", VisionCategory = VisionPlugin.几何测量)]
    public class ValuePlugin : BasePlugin<ValueModel>
    {
        /// <summary>
        /// When set, each run cancels it first, so a test can trigger cancellation from inside an
        /// executing node.
        /// </summary>
        public static CancellationTokenSource CancelOnRun;

        public override bool InitPlugin() => !Model.InitFails;

        public override List<OutputField> DeclareOutputs()
            => new List<OutputField> { new OutputField("值", typeof(int)), new OutputField("说明", typeof(string)) };

        public override NodeRunStatus PluginRun(CancellationToken token, out Dictionary<string, object> results)
        {
            CancelOnRun?.Cancel();
            // A null Branches leaves BranchTargets null.
            BranchTargets = Model.Branches;
            // Only 值 is produced; 说明 is declared but left at its preset.
            results = new Dictionary<string, object> { ["值"] = GetValue(Model.Input) + Model.Add };
            return Model.Status;
        }

        /// <summary>
        /// Gives tests access to Service&lt;T&gt;, which returns the context's value once Context
        /// is set.
        /// </summary>
        public T Get<T>() => Service<T>();
    }

    [Serializable]
    public class GroupModel : BasePluginModel
    {
        /// <summary>
        /// Each model gets its own empty subgraph.
        /// </summary>
        public FlowGraph SubGraph { get; set; } = new FlowGraph { GraphName = "子流程" };
        public List<ModuleInput> ModuleInputs { get; set; } = new List<ModuleInput>();
    }

    [Serializable]
    public class ModuleInput
    {
        public string InputName { get; set; }
        public string DataType { get; set; }
    }

    [Serializable]
    [Plugin("组合模块", PluginCategory.其他, typeof(GroupModel), NodeShape = NodeCategory.Group)]
    public class GroupPlugin : BasePlugin<GroupModel>
    {
        public override NodeRunStatus PluginRun(CancellationToken token, out Dictionary<string, object> results)
        {
            results = new Dictionary<string, object>();
            return NodeRunStatus.Success;
        }
    }

    internal static class Flows
    {
        public static FlowNode Node(string name, NodeCategory category = NodeCategory.Normal, Action<ValueModel> setup = null)
        {
            var plugin = new ValuePlugin();
            // Setup runs on the model before the node exists, so flags such as InitFails are in
            // place when the graph initializes it.
            setup?.Invoke(plugin.Model);
            // ToolName matches the Plugin attribute id "Test.Value"; the NodeId is a fresh GUID,
            // so nodes with the same name stay distinct.
            return new FlowNode { PluginModel = plugin, NodeId = Guid.NewGuid().ToString(), NodeName = name, ToolName = "Test.Value", Category = category };
        }

        /// <summary>
        /// The cast throws if the node's plugin model is not a ValueModel.
        /// </summary>
        public static ValueModel Model(this FlowNode node) => (ValueModel)node.PluginModel.GetModel;

        /// <summary>节点按图的身份初始化后加入图。</summary>
        public static FlowGraph Graph(ResultRegistry registry, params FlowNode[] nodes)
        {
            var graph = new FlowGraph { GraphName = "图", Registry = registry };
            foreach (var n in nodes)
            {
                // Each node is initialized with the graph's id, name and registry, so its results
                // are stored under that graph.
                n.InitializeNode(graph.GraphId, graph.GraphName, registry);
                graph.Nodes.Add(n);
            }
            return graph;
        }

        /// <summary>
        /// Only stores the two ids; neither node is checked against the graph.
        /// </summary>
        public static void Link(this FlowGraph graph, FlowNode from, FlowNode to)
            => graph.Connections.Add(new FlowConnection { SourceNodeId = from.NodeId, TargetNodeId = to.NodeId });

        public static string NewProduct()
        {
            // Eight hex characters from a GUID keep product names from colliding across runs, and
            // the assert fails the test if creation is refused.
            var name = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(ProductManager.Instance.CreateProduct(name));
            return name;
        }
    }
}
