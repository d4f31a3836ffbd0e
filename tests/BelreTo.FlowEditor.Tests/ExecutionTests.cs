/*
 * Runs flow graphs through FlowExecutor and FlowRunner and checks, through the result registry,
 * which nodes ran and with what outcome: disabled nodes, decision branches, failures with
 * exception branches, end nodes and cancellation, plus heartbeat subscription to communication
 * devices. Graphs are built with the Flows helpers; each run writes node results into the graph's
 * ResultRegistry and Ran reads them back, so a registry must be cleared before a graph is run
 * again. ValuePlugin.CancelOnRun and FlowRunner's Communication are shared static state and are
 * reset in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelreTo.Communication;
using BelreTo.Communication.Interfaces;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEngine;
using BelreTo.FlowEngine.Execution;
using Newtonsoft.Json;
using Xunit;

namespace BelreTo.FlowEditor.Tests
{
    public class ExecutionTests
    {
        /// <summary>在无同步上下文的线程上执行，返回 ExecutionCompleted 的结果。</summary>
        private static async Task<bool> Run(FlowExecutor executor, CancellationToken token = default)
        {
            // completed stays null if ExecutionCompleted never fires, and then completed.Value
            // throws InvalidOperationException, failing the test rather than reading as false.
            bool? completed = null;
            executor.ExecutionCompleted += ok => completed = ok;
            await Task.Run(() => executor.ExecuteAsync(token));
            return completed.Value;
        }

        private static Task<bool> Run(FlowGraph graph, CancellationToken token = default) => Run(new FlowExecutor(graph), token);

        /// <summary>
        /// Names of nodes that have a result in the graph's registry, listed in the graph's node
        /// order rather than the order they ran.
        /// </summary>
        private static string[] Ran(FlowGraph graph)
            => graph.Nodes.Where(n => graph.Registry.GetResult(graph.GraphId, n.NodeName) != null).Select(n => n.NodeName).ToArray();

        [Fact]
        public async Task A_loaded_flow_runs_into_the_main_registry()
        {
            var p = Flows.NewProduct();
            ProductManager.Instance.SaveFlow(p, ProductTests.TwoNodeTab("检测"));
            // Loading with ResultRegistry.Main makes the run write there; the tab must also sit in
            // the loader singleton for GetFlowExecutor to find it by name.
            var tab = ProductManager.Instance.LoadAllFlows(p, ResultRegistry.Main).Single();
            PluginLoader.Instance.FlowTabs.Clear();
            PluginLoader.Instance.FlowTabs.Add(tab);

            Assert.True(await Run(PluginLoader.Instance.GetFlowExecutor("检测")));
            var id = tab.Graph.GraphId;
            // A ends with 值 1 and B, whose input formula reads A's 值, with 2.
            Assert.Equal(1, ResultRegistry.Main.GetValue(id, "A", "值"));
            Assert.Equal(2, ResultRegistry.Main.GetValue(id, "B", "值"));
            // Each node's registry entry also carries status 状态, pass flag 结果, elapsed time 耗时 as
            // an int and the node's own plugin model under 模型.
            var b = ResultRegistry.Main.GetResult(id, "B");
            Assert.Equal((NodeRunStatus.Success, true), (b["状态"], b["结果"]));
            Assert.IsType<int>(b["耗时"]);
            Assert.Same(tab.Graph.Nodes[1].PluginModel, b["模型"]);
            var node = tab.Graph.Nodes[1];
            // The run also fills the node's display items and adds one history entry.
            Assert.Contains(node.ResultItems, i => i.Key == "值" && i.DisplayValue == "2");
            Assert.Single(node.ExecutionHistory);
            ProductManager.Instance.DeleteProduct(p);
        }

        [Fact]
        public async Task Disabled_nodes_are_passed_over()
        {
            FlowNode a = Flows.Node("A"), b = Flows.Node("B"), c = Flows.Node("C");
            var graph = Flows.Graph(new ResultRegistry(), a, b, c);
            graph.Link(a, b);
            graph.Link(b, c);
            // A node disabled on the FlowNode is skipped while its successor still runs, so A→B→C
            // gives A and C.
            b.IsEnabled = false;
            Assert.True(await Run(graph));
            Assert.Equal(new[] { "A", "C" }, Ran(graph));
            b.IsEnabled = true;
            // Disabling through the plugin model's IsEnable skips the node the same way; the
            // registry is cleared first because Ran would otherwise still see the first run's
            // results.
            a.PluginModel.IsEnable = false;
            graph.Registry.Clear();
            Assert.True(await Run(graph));
            Assert.Equal(new[] { "B", "C" }, Ran(graph));
        }

        [Fact]
        public async Task A_decision_follows_only_its_branch_targets()
        {
            FlowNode d = Flows.Node("判断", NodeCategory.Decision), yes = Flows.Node("是"), no = Flows.Node("否");
            var graph = Flows.Graph(new ResultRegistry(), d, yes, no);
            graph.Link(d, yes);
            graph.Link(d, no);
            // Branches holds the ids of the nodes a decision continues to; only 否 is listed, so 是
            // never runs although it is linked.
            d.Model().Branches = new() { no.NodeId };
            Assert.True(await Run(graph));
            Assert.Equal(new[] { "判断", "否" }, Ran(graph));
        }

        [Fact]
        public async Task A_failure_fails_the_flow_and_takes_only_the_exception_branch()
        {
            FlowNode a = Flows.Node("A", setup: m => m.Status = NodeRunStatus.Failed), next = Flows.Node("下一步"),
                onError = Flows.Node("报警", NodeCategory.ExceptionBranch), w = Flows.Node("W", setup: m => m.Status = NodeRunStatus.Warning);
            var graph = Flows.Graph(new ResultRegistry(), w, a, next, onError);
            graph.Link(w, a);
            graph.Link(w, onError);
            graph.Link(a, next);
            graph.Link(a, onError);
            // A returns Failed, so the run reports false, its normal successor 下一步 is skipped and
            // the exception-branch node 报警 runs; Ran lists the names in node order W, A, 报警.
            Assert.False(await Run(graph));
            Assert.Equal(new[] { "W", "A", "报警" }, Ran(graph));
            // A warning still counts as passed: 结果 is true for W and false for A.
            Assert.Equal(false, graph.Registry.GetValue(graph.GraphId, "A", "结果"));
            Assert.Equal(true, graph.Registry.GetValue(graph.GraphId, "W", "结果"));
        }

        [Fact]
        public async Task An_end_node_ends_the_run_and_a_cancel_stops_it()
        {
            FlowNode a = Flows.Node("A"), end = Flows.Node("结束", NodeCategory.End), b = Flows.Node("B"), c = Flows.Node("C");
            var graph = Flows.Graph(new ResultRegistry(), a, end, b, c);
            graph.Link(a, end);
            graph.Link(a, b);
            graph.Link(end, c);
            // The end node stops the whole run: neither C after it nor B, A's other successor,
            // runs.
            Assert.True(await Run(graph));
            Assert.Equal(new[] { "A", "结束" }, Ran(graph));

            graph.Registry.Clear();
            // RemoveAt(0) drops the first link added, A→结束.
            graph.Connections.RemoveAt(0);
            using var cts = new CancellationTokenSource();
            // CancelOnRun is static, so it is reset in finally; the cancelled run reports false
            // and exactly one node records a result.
            ValuePlugin.CancelOnRun = cts;
            try { Assert.False(await Run(graph, cts.Token)); }
            finally { ValuePlugin.CancelOnRun = null; }
            Assert.Single(Ran(graph));
        }

        [Fact]
        public async Task RunFlowByNameAsync_of_a_flow_not_loaded_gives_false()
        {
            // Running by name a flow the loader does not hold gives false rather than throwing.
            Assert.False(await FlowRunner.Instance.RunFlowByNameAsync("未加载的流程"));
        }

        /// <summary>
        /// Minimal ICommunication whose Handlers counts DataReceivedEvent subscribers, zero while
        /// there are none.
        /// </summary>
        private class Device : ICommunication
        {
            public Guid Id { get; } = Guid.NewGuid();
            public string Name { get; set; }
            public event Action<object, string> DataReceivedEvent;
            public int Handlers => DataReceivedEvent?.GetInvocationList().Length ?? 0;
        }

        [Fact]
        public void Heartbeats_subscribe_the_configured_devices()
        {
            Device byId = new Device(), byName = new Device { Name = "PLC" }, off = new Device();
            var devices = new CommunicationManager();
            foreach (var d in new[] { byId, byName, off }) devices.Add(d);
            var config = new Communication.Config.GlobalEventConfig();
            // Entries match a device by DeviceId or by DeviceName; the disabled entry and the one
            // naming a device absent from the manager must subscribe nothing, and the latter must
            // not throw.
            config.Heartbeats.Add(new() { Enabled = true, DeviceId = byId.Id });
            config.Heartbeats.Add(new() { Enabled = true, DeviceName = "PLC" });
            config.Heartbeats.Add(new() { Enabled = false, DeviceId = off.Id });
            config.Heartbeats.Add(new() { Enabled = true, DeviceId = Guid.NewGuid(), DeviceName = "不存在" });
            // The heartbeat config is written to global_events.json under PathHelper.ConfigDir
            // before StartHeartbeat reads it.
            var path = Path.Combine(PathHelper.ConfigDir, "global_events.json");
            Directory.CreateDirectory(PathHelper.ConfigDir);
            File.WriteAllText(path, JsonConvert.SerializeObject(config));
            var runner = FlowRunner.Instance;
            runner.Communication = devices;
            try
            {
                runner.StartHeartbeat();
                // Each matched device gets exactly one handler, and StopHeartbeat removes them.
                Assert.Equal((1, 1, 0), (byId.Handlers, byName.Handlers, off.Handlers));
                runner.StopHeartbeat();
                Assert.Equal((0, 0), (byId.Handlers, byName.Handlers));
            }
            finally
            {
                // FlowRunner.Instance is shared, so its Communication and the config file are
                // reset even if an assertion fails.
                runner.Communication = null;
                File.Delete(path);
            }
        }
    }
}
