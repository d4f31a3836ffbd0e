/*
 * Exercises the flow editor shell and its per-tab editors through their view models: tab naming,
 * closing and renaming, the read-only lock with its command notifications, and an export/import
 * round trip through a temp file. Each test builds its shell through NewShell, which first empties
 * the tab list held by the PluginLoader singleton, because that list is shared by every test in
 * the process. TwoNodeTab from ProductTests supplies a ready flow wherever a linked pair of nodes
 * is needed.
 */
using System.IO;
using System.Linq;
using BelreTo.FlowEngine;
using Xunit;

namespace BelreTo.FlowEditor.Tests
{
    public class EditorTests
    {
        private static FlowEditorShellViewModel NewShell()
        {
            // The singleton's tab list is shared across tests, so it is emptied before each shell
            // is built.
            PluginLoader.Instance.FlowTabs.Clear();
            return new FlowEditorShellViewModel();
        }

        [Fact]
        public void Tabs_are_added_closed_and_renamed()
        {
            var shell = NewShell();
            // A new shell starts with a single tab, 流程1, and no unsaved changes.
            Assert.Equal("流程1", Assert.Single(shell.FlowTabs).Name);
            Assert.False(shell.HasUnsavedChanges);
            shell.AddFlow();
            shell.AddFlow();
            // FlowTabs[1] is the tab the first AddFlow named 流程2, so renaming it frees that name.
            shell.RenameFlow(shell.FlowTabs[1], "定位");
            // Worked: after the rename the names are 流程1, 定位, 流程3, so the new tab takes the lowest
            // free number, 流程2, is appended at the end and becomes active.
            shell.AddFlow();
            Assert.Equal(new[] { "流程1", "定位", "流程3", "流程2" }, shell.FlowTabs.Select(t => t.Name));
            Assert.True(shell.FlowTabs[3].IsActive);
            Assert.True(shell.HasUnsavedChanges);

            shell.ActiveTab = shell.FlowTabs[1];
            shell.MarkAllClean();
            // Closing the active tab 定位 at index 1 hands activation to the tab that slides into
            // that index, 流程3.
            shell.CloseFlow(shell.FlowTabs[1]);
            Assert.Equal("流程3", shell.ActiveTab.Name);
            // Closing an inactive tab leaves the active one alone.
            shell.CloseFlow(shell.FlowTabs[2]);
            Assert.Equal("流程3", shell.ActiveTab.Name);
            // Closing the active last tab moves activation to the new last tab, here index 0.
            shell.CloseFlow(shell.FlowTabs[1]);
            Assert.Same(shell.FlowTabs[0], shell.ActiveTab);
            // Closing the only remaining tab still leaves one tab in the shell.
            shell.CloseFlow(shell.FlowTabs[0]);
            Assert.Single(shell.FlowTabs);

            var tab = ProductTests.TwoNodeTab("X");
            shell.FlowTabs.Add(tab);
            shell.MarkAllClean();
            // The requested name 流程1 comes back as 流程11, and the applied name, not the requested
            // one, is copied to the graph name and to every node model's FlowName.
            shell.RenameFlow(tab, "流程1");
            Assert.Equal("流程11", tab.Name);
            Assert.Equal("流程11", tab.Graph.GraphName);
            Assert.All(tab.Graph.Nodes, n => Assert.Equal("流程11", n.PluginModel.GetModel.FlowName));
            // A node rename is copied into its plugin model and marks the editor dirty, which the
            // shell reports as unsaved changes even right after MarkAllClean.
            tab.Graph.Nodes[0].NodeName = "定位点";
            Assert.Equal("定位点", tab.Graph.Nodes[0].PluginModel.GetModel.NodeName);
            Assert.True(tab.EditorVm.IsDirty);
            Assert.True(shell.HasUnsavedChanges);
        }

        [Fact]
        public void Read_only_shell_adds_nothing_and_locks_every_editor()
        {
            var shell = NewShell();
            shell.AddFlow();
            int raised = 0;
            shell.ImportFlowCommand.CanExecuteChanged += (s, e) => raised++;
            // Turning read-only on raises ImportFlowCommand.CanExecuteChanged once.
            shell.IsReadOnly = true;
            Assert.Equal(1, raised);
            // While read-only, AddFlow adds no tab and every existing editor is locked; turning it
            // off unlocks them all again.
            shell.AddFlow();
            Assert.Equal(2, shell.FlowTabs.Count);
            Assert.All(shell.FlowTabs, t => Assert.True(t.EditorVm.IsReadOnly));
            Assert.False(shell.ImportFlowCommand.CanExecute());
            // The monitor option is reported unavailable while the shell is read-only.
            shell.ApplyMonitorAvailability();
            Assert.False(shell.IsMonitorOptionAvailable);
            shell.IsReadOnly = false;
            Assert.All(shell.FlowTabs, t => Assert.False(t.EditorVm.IsReadOnly));
            // The second tab was active after AddFlow, so switching to the first raises
            // CanExecuteChanged again: one for leaving read-only plus one here makes 3.
            shell.ActiveTab = shell.FlowTabs[0];
            Assert.Equal(3, raised);
        }

        [Fact]
        public void ExportFlow_then_ImportFlow_brings_the_nodes_over_with_new_ids()
        {
            var shell = NewShell();
            var source = ProductTests.TwoNodeTab("源");
            var path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + ProductManager.FlowExtension);
            // ExportFlow writes the source flow to a temp file carrying the product flow
            // extension.
            Assert.True(source.EditorVm.ExportFlow("源", path));

            var target = shell.FlowTabs[0];
            var editor = target.EditorVm;
            int changed = 0;
            editor.GraphDataChanged += (s, e) => changed++;
            // Importing into the default tab copies A and B under fresh ids, repoints the
            // connection at the new B, sets every model's FlowId to the target graph, raises
            // GraphDataChanged exactly once and marks the editor dirty.
            Assert.True(editor.ImportFlow(path));
            var graph = target.Graph;
            Assert.Equal(new[] { "A", "B" }, graph.Nodes.Select(n => n.NodeName));
            Assert.Empty(graph.Nodes.Select(n => n.NodeId).Intersect(source.Graph.Nodes.Select(n => n.NodeId)));
            Assert.Equal(graph.Nodes[1].NodeId, graph.Connections.Single().TargetNodeId);
            Assert.All(graph.Nodes, n => Assert.Equal(graph.GraphId, n.PluginModel.GetModel.FlowId));
            Assert.Equal(1, changed);
            Assert.True(editor.IsDirty);

            // A file that is not a flow makes ImportFlow return false and leaves the two imported
            // nodes in place.
            File.WriteAllText(path, "不是流程");
            Assert.False(editor.ImportFlow(path));
            Assert.Equal(2, graph.Nodes.Count);
            File.Delete(path);
        }
    }
}
