using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelreTo.FlowEditor.Models;

namespace BelreTo.FlowEditor.Execution
{
    /// <summary>
    /// 单流程执行器：从无入线的节点出发，沿连线依次执行各节点插件，结果写入流程的注册表。
    /// </summary>
    public class FlowExecutor
    {
        private readonly FlowGraph _graph;

        /// <summary>执行结束时触发一次，参数为流程结果（无节点失败且未取消）。</summary>
        public event Action<bool> ExecutionCompleted;

        public FlowExecutor(FlowGraph graph)
        {
            _graph = graph;
        }

        public async Task ExecuteAsync(CancellationToken token)
        {
            // 结果树与执行历史回到调用方的同步上下文（运行时即 UI 线程）更新。
            var uiContext = SynchronizationContext.Current;
            bool ok;
            try
            {
                ok = await Task.Run(() => Walk(uiContext, token));
            }
            catch (Exception ex)
            {
                AppLogger.Error($"流程执行异常: {_graph?.GraphName}", ex, nameof(FlowExecutor));
                ok = false;
            }
            ExecutionCompleted?.Invoke(ok);
        }

        private bool Walk(SynchronizationContext uiContext, CancellationToken token)
        {
            var registry = _graph.Registry ?? ResultRegistry.Debug;
            var nodes = _graph.Nodes.ToList();
            var connections = _graph.Connections.ToList();
            var targets = new HashSet<string>(connections.Select(c => c.TargetNodeId));
            var queue = new Queue<FlowNode>(nodes.Where(n => !targets.Contains(n.NodeId)));
            var done = new HashSet<FlowNode>();
            bool ok = true;

            while (queue.Count > 0)
            {
                if (token.IsCancellationRequested) return false;
                var node = queue.Dequeue();
                if (!done.Add(node)) continue;

                var next = connections.Where(c => c.SourceNodeId == node.NodeId)
                    .Select(c => nodes.FirstOrDefault(n => n.NodeId == c.TargetNodeId))
                    .Where(n => n != null).ToList();
                var plugin = node.PluginModel;
                // 禁用的节点不执行，按跳过继续后续节点。
                bool run = node.IsEnabled && plugin != null && plugin.IsEnable;
                var status = run ? RunNode(node, registry, uiContext, token) : NodeRunStatus.Skipped;

                if (status == NodeRunStatus.Failed)
                {
                    ok = false;
                    next = next.Where(n => n.Category == NodeCategory.ExceptionBranch).ToList();
                }
                else
                {
                    next = next.Where(n => n.Category != NodeCategory.ExceptionBranch).ToList();
                    // 判断节点只走 BranchTargets 中列出的分支（按节点名或节点 ID）。
                    var branches = run ? plugin.BranchTargets : null;
                    if (branches != null && branches.Count > 0)
                        next = next.Where(n => branches.Contains(n.NodeName) || branches.Contains(n.NodeId)).ToList();
                }
                foreach (var n in next) queue.Enqueue(n);

                if (run && node.Category == NodeCategory.End) break;
            }
            return ok && !token.IsCancellationRequested;
        }

        private NodeRunStatus RunNode(FlowNode node, ResultRegistry registry, SynchronizationContext uiContext, CancellationToken token)
        {
            var plugin = node.PluginModel;
            plugin.Registry = registry;
            var sw = Stopwatch.StartNew();
            plugin.InitRun();
            var status = plugin.Run(token);
            sw.Stop();

            var results = plugin.LastResults ?? new Dictionary<string, object>();
            results["状态"] = status;
            results["结果"] = status == NodeRunStatus.Success || status == NodeRunStatus.Warning;
            results["耗时"] = (int)sw.ElapsedMilliseconds;
            results["模型"] = plugin;
            registry.SetResult(_graph.GraphId, node.NodeId, node.NodeName, results);

            var items = new ObservableCollection<ResultItem>(results.Select(kv => new ResultItem { Key = kv.Key, Value = kv.Value }));
            void Show()
            {
                node.ResultItems = items;
                node.ExecutionHistory?.Add(new ExecutionHistoryEntry(DateTime.Now, items));
            }
            if (uiContext != null) uiContext.Post(_ => Show(), null);
            else Show();
            return status;
        }
    }
}
