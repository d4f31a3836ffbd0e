/*
 * Builds the formula picker tree for a property from the run results stored under the parent group
 * model's FlowId. Each result key becomes a header whose children are its fields that fit the
 * property's type, each with a formula of the form &{key.field}. A Gloab header of named global
 * variables is put first. The private helpers find a graph by id through the open tabs and nested
 * SubGraph properties, and collect every upstream node name of a node by walking connections
 * backwards.
 */
using PropertyGridLib.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEditor.Plugins;
using BelreTo.FlowEngine.Execution;
using BelreTo.Communication;

namespace BelreTo.FlowEngine.FormulaData
{
    /// <summary>
    /// 输入源公式数据提供者，提供节点输出数据树按照
    /// </summary>
    [Serializable]
    public class InputSourceDataProvider : IFormulaTreeProvider
    {
        /// <summary>
        /// 获取公式树节点集合
        /// </summary>
        /// <param name="propertyItem">属性项</param>
        /// <returns>公式树节点集合</returns>
        public List<FormulaTreeNode> GetFormulaTree(PropertyItem propertyItem)
        {
            var result = new List<FormulaTreeNode>();
            // Any exception in the outer block is swallowed, so the caller gets whatever was added
            // to the list so far, often an empty list.
            try
            {
                var parentModel = PluginLoader.Instance.ParentGroupModel;
                // 仅当父容器模块是 组合模块 时提供输入节点 数据 源
                if (parentModel == null)
                    return result;
                
                string flowId = parentModel.FlowId;
                string groupNodeName = parentModel.NodeName;
                // When no flow is selected, the results come from ResultRegistry.Debug.
                var registry = PluginLoader.Instance.SelectFlow?.Registry ?? ResultRegistry.Debug;
                registry.GetFlowResults(flowId, out var flow);
                // 组合模块不 能 在 组合模块下看自己的参数
                flow.DeleteIfExistsKey(groupNodeName);

                // Assigning a new object to a null Value changes the caller's property item and
                // makes targetType object, which turns type filtering off. Example: a null Value
                // lists every field. A Value of 5 gives Int32, so a field holding 2.5 is kept only
                // if PropertyType is Double.
                if (propertyItem.Value == null) propertyItem.Value = new object();
                Type targetType = propertyItem.Value.GetType();
                Type formulaType = propertyItem.PropertyType;
                // A result key whose fields all fail the filter still appears, with an empty child
                // list.
                result.AddRange(
                    flow.Select(kvp => new FormulaTreeNode
                    {
                        Header = kvp.Key,
                        Children = kvp.Value
                            .Where(p => targetType == null || targetType == typeof(object)
                                || (p.Value != null && (p.Value.GetType() == targetType
                                                        || p.Value.GetType() == formulaType)))
                            .Select(p => new FormulaTreeNode
                            {
                                Header = p.Key,
                                Formula = "&{" + kvp.Key + "." + p.Key + "}"
                            }).ToList()
                    }).ToList()
                    );

                // ----- 全局变量树头部 -----
                try
                {
                    registry.RefreshGlobalVariables();
                    var globalNode = new FormulaTreeNode
                    {
                        Header = "Gloab",
                        Children = GlobalVariableManager.Instance.Variables
                            .Where(v => !string.IsNullOrWhiteSpace(v.Name))
                            .Select(v => new FormulaTreeNode
                            {
                                Header = v.Name,
                                Formula = "&{Gloab." + v.Name + "}"
                            }).ToList()
                    };
                    // Gloab goes to index 0 only when at least one variable has a name. Errors in
                    // this block are swallowed separately, so the result headers already built are
                    // kept.
                    if (globalNode.Children.Count > 0)
                        result.Insert(0, globalNode);
                }
                catch
                {
                }
            }
            catch
            {
                
            }
            return result;
        }

        // ----------------------------------------------------------
        // 向前传递：BFS 反向遍历收集所有直接/间接前序节点名
        // ----------------------------------------------------------
        private static HashSet<string> GetPredecessorNodeNames(string graphId, string nodeId)
        {
            // Seeds the queue with the sources of edges that end at nodeId, then follows edges
            // backwards. The visited set lets each node expand only once, so cycles end. For A→B→C
            // asked about C, B and then A are visited and the names {A, B} are returned. The node
            // itself is included only if it sits on a cycle. An unknown graph id gives an empty
            // set.
            var result = new HashSet<string>();
            var graph = FindGraphById(graphId);
            if (graph == null) return result;
            var visited = new HashSet<string>();
            var queue = new Queue<string>();
            foreach (var conn in graph.Connections)
                if (conn.TargetNodeId == nodeId)
                    queue.Enqueue(conn.SourceNodeId);
            while (queue.Count > 0)
            {
                var curId = queue.Dequeue();
                if (!visited.Add(curId)) continue;
                foreach (var conn in graph.Connections)
                    if (conn.TargetNodeId == curId)
                        queue.Enqueue(conn.SourceNodeId);
            }
            foreach (var node in graph.Nodes)
                if (visited.Contains(node.NodeId))
                    result.Add(node.NodeName);
            return result;
        }

        // ----------------------------------------------------------
        // 按 GraphId 在主图 Tab 及其递归子图中查找 FlowGraph 对象
        // ----------------------------------------------------------
        private static FlowGraph FindGraphById(string graphId)
        {
            var tabs = PluginLoader.Instance.FlowTabs;
            if (tabs != null)
            {
                // Top-level tabs are matched first. Only if none has the id are their nested
                // subgraphs searched, tab by tab.
                var tab = tabs.FirstOrDefault(t => t.Graph?.GraphId == graphId);
                if (tab?.Graph != null) return tab.Graph;
                foreach (var t in tabs)
                {
                    if (t?.Graph == null) continue;
                    var sub = FindSubGraphById(t.Graph, graphId);
                    if (sub != null) return sub;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search over each node's model, reading a property named SubGraph by
        /// reflection. A model without that property, or whose value is null or not a FlowGraph, is
        /// skipped, and the first id match wins.
        /// </summary>
        private static FlowGraph FindSubGraphById(FlowGraph parent, string graphId)
        {
            foreach (var node in parent.Nodes)
            {
                var model = node.PluginModel?.GetModel;
                if (model == null) continue;
                var subGraphProp = model.GetType().GetProperty("SubGraph");
                var subGraph = subGraphProp?.GetValue(model) as FlowGraph;
                if (subGraph == null) continue;
                if (subGraph.GraphId == graphId) return subGraph;
                var found = FindSubGraphById(subGraph, graphId);
                if (found != null) return found;
            }
            return null;
        }
    }
}
