/*
 * Covers ResultRegistry formula resolution and bookkeeping, the formula trees that
 * PluginDataProvider and InputSourceDataProvider build for the property grid from the selected
 * node, the group being edited and global variables, and how ResultItem describes values. Formulas
 * take the forms &{node.key}, &{flow.node.key}, &{输入.name} and &{Gloab.name} with an optional
 * .Note. The tree test sets the shared PluginLoader.Instance, ResultRegistry.Debug and global
 * variables, and resets them in finally.
 */
using System.Collections.Generic;
using System.Linq;
using BelreTo.Communication;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEngine;
using BelreTo.FlowEngine.Execution;
using BelreTo.FlowEngine.FormulaData;
using PropertyGridLib.Controls;
using Xunit;

namespace BelreTo.FlowEditor.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void ResolveFormula_reads_nodes_other_flows_globals_and_keeps_plain_text()
        {
            var registry = new ResultRegistry();
            GlobalVariableManager.Instance.Variables.Clear();
            GlobalVariableManager.Instance.Variables.Add(new GlobalVariable { Name = "g", Value = 7, Note = "注" });
            // RefreshGlobalVariables copies the manager's variables into this registry so Gloab
            // formulas can see them.
            registry.RefreshGlobalVariables();
            registry.SetResult("f1", "id", "相机", new Dictionary<string, object> { ["宽"] = 640 });
            registry.SetResult("f2", "id", "相机", new Dictionary<string, object> { ["宽"] = 800 });
            registry.SetInputVariable("f1", "批次", "B01");

            // Worked: inside f1, &{相机.宽} gives 640 from f1's own 相机, while &{f2.相机.宽} names flow
            // f2 and gives 800.
            Assert.Equal(640, registry.ResolveFormula("f1", "&{相机.宽}"));
            Assert.Equal(800, registry.ResolveFormula("f1", "&{f2.相机.宽}"));
            Assert.Equal("B01", registry.ResolveFormula("f1", "&{输入.批次}"));
            Assert.Equal(7, registry.ResolveFormula("f1", "&{Gloab.g}"));
            Assert.Equal("注", registry.ResolveFormula("f1", "&{Gloab.g.Note}"));
            // A missing key gives null; text that is not a bare formula comes back unchanged, &{x}
            // included.
            Assert.Null(registry.ResolveFormula("f1", "&{相机.高}"));
            Assert.Equal("纯文本 &{x}", registry.ResolveFormula("f1", "纯文本 &{x}"));

            // Globals are kept apart from flows: Gloab is not a flow id and FlowCount is 2, though
            // the snapshot reports the one global.
            Assert.Equal(2, registry.FlowCount);
            Assert.DoesNotContain("Gloab", registry.FlowIds);
            Assert.Contains("[全局变量 Gloab] 1 项", registry.Snapshot);
            registry.RemoveNodeResult("f1", "相机");
            Assert.Null(registry.GetResult("f1", "相机"));
            // ClearAllFlows drops flow results but keeps the global; Clear drops both.
            registry.ClearAllFlows();
            Assert.Equal((0, 1), (registry.FlowCount, registry.GlobalVariableCount));
            registry.Clear();
            Assert.Equal(0, registry.GlobalVariableCount);
            GlobalVariableManager.Instance.Variables.Clear();
        }

        /// <summary>
        /// Wraps a value in a PropertyItem whose PropertyType is the value's runtime type, or null
        /// for a null value.
        /// </summary>
        private static List<FormulaTreeNode> Tree(IFormulaTreeProvider provider, object value)
            => provider.GetFormulaTree(new PropertyItem { Value = value, PropertyType = value?.GetType() });

        [Fact]
        public void Formula_trees_list_predecessors_group_members_and_parent_results()
        {
            var loader = PluginLoader.Instance;
            loader.FlowTabs.Clear();
            var tab = new FlowTabItem("主");
            FlowNode a = Flows.Node("A"), b = Flows.Node("B"), c = Flows.Node("C"), d = Flows.Node("D");
            foreach (var n in new[] { a, b, c, d })
            {
                // Nodes are initialised against ResultRegistry.Debug, whose results the trees
                // read; D is left unconnected.
                n.InitializeNode(tab.Graph.GraphId, "主", ResultRegistry.Debug);
                tab.Graph.Nodes.Add(n);
            }
            tab.Graph.Link(a, b);
            tab.Graph.Link(b, c);
            loader.FlowTabs.Add(tab);
            ResultRegistry.Debug.SetResult(tab.Graph.GraphId, a.NodeId, "A", new Dictionary<string, object> { ["文本"] = "ok" });
            GlobalVariableManager.Instance.Variables.Clear();
            GlobalVariableManager.Instance.Variables.Add(new GlobalVariable { Name = "g" });
            var provider = new PluginDataProvider();
            try
            {
                // With C selected the tree starts with Gloab and then lists C's upstream nodes A
                // and B, but neither D nor C itself.
                tab.EditorVm.SelectedNode = c;
                var tree = Tree(provider, null);
                Assert.Equal(new[] { "Gloab" }, tree.Take(1).Select(t => t.Header));
                Assert.Equal(new[] { "A", "B" }, tree.Skip(1).Select(t => t.Header).OrderBy(h => h));
                // A's entries are its model's 值 and 说明 plus the 文本 result set above; a leaf
                // formula is the node name then the key, as &{A.值}.
                Assert.Equal(new[] { "值", "说明", "文本" }, tree.Single(t => t.Header == "A").Children.Select(t => t.Header));
                Assert.Equal("&{A.值}", tree.Single(t => t.Header == "A").Children[0].Formula);

                tab.EditorVm.SelectedNode = b;
                // With B selected A is the only upstream node, and the int value type cuts its
                // entries down to 值.
                var ints = Tree(provider, 0).Skip(1).ToList();
                Assert.Equal("A", ints.Single().Header);
                Assert.Equal(new[] { "值" }, ints[0].Children.Select(t => t.Header));

                var sub = new FlowGraph();
                sub.Nodes.Add(Flows.Node("内1"));
                // A sub-graph plus a parent group model switch the tree to group editing: the
                // parent's module inputs come first under 输入, then Gloab, then the sub-graph's
                // nodes.
                loader.SetGroupPluginModel = sub;
                var parent = new GroupModel();
                parent.ModuleInputs.Add(new ModuleInput { InputName = "批次", DataType = "String" });
                loader.ParentGroupModel = parent;
                var inner = Tree(provider, null);
                Assert.Equal(new[] { "输入", "Gloab", "内1" }, inner.Select(t => t.Header));
                Assert.Equal("&{输入.批次}", inner[0].Children.Single().Formula);
                loader.SetGroupPluginModel = null;

                // With B's model as parent, InputSourceDataProvider lists Gloab and A, B's
                // upstream node, but not B, even after B has a result.
                loader.ParentGroupModel = b.PluginModel.GetModel;
                ResultRegistry.Debug.SetResult(tab.Graph.GraphId, b.NodeId, "B", new Dictionary<string, object> { ["值"] = 1 });
                Assert.Equal(new[] { "Gloab", "A" }, Tree(new InputSourceDataProvider(), null).Select(t => t.Header));
            }
            finally
            {
                // Loader, selection, variables and the Debug registry are shared, so they are
                // reset even if an assertion fails.
                loader.ParentGroupModel = null;
                tab.EditorVm.SelectedNode = null;
                GlobalVariableManager.Instance.Variables.Clear();
                ResultRegistry.Debug.ClearAllFlows();
            }
        }

        /// <summary>
        /// One readable property plus an indexer; only X becomes a sub-item.
        /// </summary>
        private class Point
        {
            public int X { get; set; } = 3;
            public string this[int i] => "";
        }

        [Fact]
        public void ResultItems_describe_lists_objects_and_generic_types()
        {
            // A list shows its count as 2 项, a generic type name written as List<Int32>, and one
            // sub-item per element keyed [0], [1].
            var list = new ResultItem { Key = "点", Value = new List<int> { 4, 5 } };
            Assert.Equal(("2 项", "List<Int32>"), (list.DisplayValue, list.TypeName));
            Assert.Equal(new[] { "[0]", "[1]" }, list.SubItems.Select(i => i.Key));
            Assert.Equal("5", list.SubItems[1].DisplayValue);

            var obj = new ResultItem { Value = new Point() };
            // An object shows an empty display value; a double has no sub-items, and a null value
            // has the type name null.
            Assert.Equal("", obj.DisplayValue);
            Assert.Equal(3, obj.SubItems.Single().Value);
            Assert.Empty(new ResultItem { Value = 1.5 }.SubItems);
            Assert.Equal("null", new ResultItem().TypeName);
        }
    }
}
