/*
 * Checks PluginLoader on plugin discovery and on flow lookups. The first test uses its own loader
 * instance, loading from an empty temp folder and then from the test output folder; the second
 * fills the shared PluginLoader.Instance with a tab whose graph holds a group node with nested
 * sub-flows, then queries successors, plugin tools, tab names and executors by flow and node.
 */
using System;
using System.IO;
using System.Linq;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEngine;
using BelreTo.FlowEngine.Execution;
using Xunit;

namespace BelreTo.FlowEditor.Tests
{
    public class PluginLoaderTests
    {
        [Fact]
        public void LoadFrom_finds_the_loaded_plugins_and_creates_them_by_display_name()
        {
            var loader = new PluginLoader();
            // The folder is a fresh random path with nothing in it, yet the loader reports loaded
            // and can still create ValuePlugin and GroupPlugin.
            loader.LoadFrom(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Assert.True(loader.IsLoaded);
            // Display-name lookups ignore case: TEST.value creates the plugin registered as
            // Test.Value, and an unknown name gives null.
            Assert.IsType<ValuePlugin>(loader.CreateInstance("TEST.value"));
            Assert.Null(loader.CreateInstance("不存在"));
            Assert.Equal(typeof(GroupPlugin), loader.GetDescriptor("组合模块").PluginType);

            var info = loader.GetAllPluginInfos().Single(i => i.DisplayName == "Test.Value");
            Assert.Equal((NodeCategory.Decision, FlowEditor.Plugins.PluginCategory.逻辑判断, "测试值"), (info.Category, info.Group, info.Description));
            // The PluginId is the GUID that GuidGenerator derives from the display name, as a
            // string, so it matches a separate derivation from the same name.
            Assert.Equal(GuidGenerator.GenerateGuidFromValue("Test.Value").ToString(), info.PluginId);
            var byName = loader.GetPluginInfo("test.value");
            Assert.Equal((info.PluginId, FlowEditor.Plugins.VisionPlugin.几何测量), (byName.PluginId, byName.VisionCategory));

            int count = loader.Descriptors.Count;
            // Loading again from the output folder adds no descriptor, so repeated loads do not
            // duplicate plugins.
            loader.LoadFrom(AppContext.BaseDirectory);
            Assert.Equal(count, loader.Descriptors.Count);
        }

        [Fact]
        public void Flow_lookups_follow_connections_into_nested_sub_flows()
        {
            var loader = PluginLoader.Instance;
            loader.FlowTabs.Clear();
            var tab = new FlowTabItem("主流程");
            FlowNode a = Flows.Node("A"), b = Flows.Node("B"), c = Flows.Node("C");
            // The group node is built by hand so its model is a GroupModel with a SubGraph; that
            // sub-flow holds another group whose SubGraph has X→Y, two levels down.
            var group = new FlowNode { PluginModel = new GroupPlugin(), NodeId = "g", NodeName = "组", ToolName = "组合模块" };
            foreach (var n in new[] { a, b, c, group }) tab.Graph.Nodes.Add(n);
            tab.Graph.Link(a, c);
            // A connection to a missing node id sits between the two valid ones.
            tab.Graph.Connections.Add(new FlowConnection { SourceNodeId = a.NodeId, TargetNodeId = "丢失" });
            tab.Graph.Link(a, b);
            var inner = new GroupPlugin();
            ((GroupModel)group.PluginModel.GetModel).SubGraph.Nodes.Add(new FlowNode { PluginModel = inner, NodeId = "inner" });
            var sub = ((GroupModel)inner.GetModel).SubGraph;
            FlowNode x = Flows.Node("X"), y = Flows.Node("Y");
            sub.Nodes.Add(x);
            sub.Nodes.Add(y);
            sub.Link(x, y);
            loader.FlowTabs.Add(tab);

            // Successors come back in connection order, C then B, with the dangling link skipped;
            // a nested sub-flow's id finds Y, and an unknown graph id gives an empty result.
            Assert.Equal(new[] { c, b }, loader.IDGetNextPlugins(tab.Graph.GraphId, a.NodeId));
            Assert.Equal(new[] { y }, loader.IDGetNextPlugins(sub.GraphId, x.NodeId));
            Assert.Empty(loader.IDGetNextPlugins("未知", a.NodeId));
            // GetPluginTool gives the plugin model of the node's successor, here C's, the first,
            // for A, and null for B, which has none.
            Assert.Same(c.PluginModel, loader.GetPluginTool("主流程", a.NodeId));
            Assert.Null(loader.GetPluginTool("主流程", b.NodeId));
            Assert.Same(tab, loader.GetFlowTab("主流程"));
            Assert.Equal(new[] { "主流程" }, loader.GetFlowNames());
            Assert.NotNull(loader.GetFlowExecutor("主流程"));
            Assert.Null(loader.GetFlowExecutor("未知"));
        }
    }
}
