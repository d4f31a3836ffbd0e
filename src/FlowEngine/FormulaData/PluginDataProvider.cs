/*
 * Builds the formula picker tree offered while a node property is edited. It first works out which
 * flow id and graph apply: the group subgraph being edited, a selected group node, or the tab or
 * nested subgraph that holds an ordinary node. From the registry results for that id and the
 * nodes' declared outputs, it keeps the nodes the property may reference, merges field types and
 * lists the matching fields as &{node.field} formulas. Headers for global variables and, inside a
 * group, for the group's inputs are then put at the front.
 */
using PropertyGridLib.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Plugins;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEngine.Execution;
using BelreTo.Communication;

namespace BelreTo.FlowEngine.FormulaData
{
    /// <summary>
    /// 插件数据公式提供者，提供节点输出数据树结构
    /// </summary>
    [Serializable]
    public class PluginDataProvider : IFormulaTreeProvider
    {
        /// <summary>
        /// 获取公式树节点集合
        /// </summary>
        /// <param name="propertyItem">属性项</param>
        /// <returns>公式树节点集合</returns>
        public List<FormulaTreeNode> GetFormulaTree(PropertyItem propertyItem)
        {
            var result = new List<FormulaTreeNode>();
            // All failures in the outer block are swallowed; the method then returns the headers
            // added so far.
            try
            {
                string findId;
                // This defaults to the selected node's own name, which is the key removed from the
                // results later in the main-graph case.
                string groupNodeNameForInner = PluginLoader.Instance.SelectFlow?.NodeName;
                FlowGraph innerGraph = null;

                // SetGroupPluginModel is assignable to FlowGraph, so the subgraph supplies the
                // lookup id, the name and innerGraph at once. In the group-node branch below,
                // innerGraph stays null, which later means no predecessor filtering and no
                // declared outputs.
                if (PluginLoader.Instance.SetGroupPluginModel != null)
                {
                    // 组合模块内部，用当前 Tab（SubGraph）的 FlowId 查
                findId = PluginLoader.Instance.SetGroupPluginModel.GraphId;
                    groupNodeNameForInner = PluginLoader.Instance.SetGroupPluginModel.GraphName;
                    innerGraph = PluginLoader.Instance.SetGroupPluginModel;
                }
                else if (PluginLoader.Instance.SelectFlow?.ToolName == "组合模块")
                {
                    // 父级：用组合模块节点本身的 FlowId（FlowId == NodeId）查
                    findId = PluginLoader.Instance.SelectFlow.NodeId;
                }
                else
                {
                    // 普通节点：用当前 Tab 的 FlowId 查
                findId = PluginLoader.Instance.SelectFlow?.FlowId;
                    // The tab is matched by GraphId against the selected node's FlowId. When no
                    // top-level tab matches, the nested subgraphs of each tab are searched until
                    // one matches.
                    var innerTab = PluginLoader.Instance.FlowTabs.FirstOrDefault(t => t.Graph?.GraphId == findId);
                    innerGraph = innerTab?.Graph;
                    // 组合模块在子 Tab 中时，主 FlowTabs 无法匹配子图 ID，需递归搜寻
                    if (innerGraph == null)
        {
                        foreach (var t in PluginLoader.Instance.FlowTabs)
                        {
                            if (t?.Graph == null) continue;
                            innerGraph = FindSubGraphById(t.Graph, findId);
                            if (innerGraph != null) break;
                        }
                    }
                }

                // innerGraph 在上方各分支中已赋值，无需额外处理

                var registry = PluginLoader.Instance.SelectFlow?.Registry ?? ResultRegistry.Debug;
                registry.GetFlowResults(findId, out var flow);

                HashSet<string> allowedNodeNames;
                // In the main graph, only nodes upstream of the selected node remain. Example:
                // with A→B→C and C selected, A and B are kept even if the registry also holds
                // results for C or for a node after it. When the graph was not found, every
                // registry key is allowed.
                if (PluginLoader.Instance.SetGroupPluginModel == null)
                {
                    // 在主图中，删除当前正在编辑的节点自身的旧数据（因为可以是同名组合模块）
                    flow.DeleteIfExistsKey(groupNodeNameForInner);
                    // 父级主图：只保留选中节点的所有直接/间接前序节点，剔除自身及所有后续节点
                    if (innerGraph != null && PluginLoader.Instance.SelectFlow != null)
                        allowedNodeNames = GetPredecessorNodeNames(innerGraph, PluginLoader.Instance.SelectFlow.NodeId);
                    else
                        allowedNodeNames = new HashSet<string>(flow.Keys);
                }
                else
                {
                    // 组合模块内部：当前子图内部没有前序关系，子图内的节点和已执行过的节点都可以引用
                    allowedNodeNames = new HashSet<string>(flow.Keys);
                    // Inside a group, the allowed set is the union of the registry keys and every
                    // named node of the subgraph. This lets nodes that have not run yet still
                    // appear through their declared outputs.
                    if (innerGraph != null)
                    {
                        foreach (var node in innerGraph.Nodes)
                            if (!string.IsNullOrEmpty(node?.NodeName))
                                allowedNodeNames.Add(node.NodeName);
                    }
                }

                // 节点声明的输出字段类型（未执行过的节点也可引用）
                var declaredOutputs = new Dictionary<string, Dictionary<string, Type>>();
                // Declared types are gathered only for allowed nodes. An exception from
                // DeclareOutputs is swallowed and leaves that node with an empty map instead of
                // dropping it, and a repeated key keeps the last declared type.
                if (innerGraph != null)
                {
                    foreach (var node in innerGraph.Nodes)
                    {
                        if (node?.PluginModel == null || !allowedNodeNames.Contains(node.NodeName)) continue;
                        var outputTypes = new Dictionary<string, Type>();
                        try
                        {
                            foreach (var field in node.PluginModel.DeclareOutputs())
                                if (field != null && !string.IsNullOrEmpty(field.Key))
                                    outputTypes[field.Key] = field.ValueType;
                        }
                        catch
                        {
                        }
                        declaredOutputs[node.NodeName] = outputTypes;
                    }
                }

                // As in InputSourceDataProvider, a null Value is replaced with a new object. This
                // sets targetType to object and turns filtering off, also for the caller's item.
                if (propertyItem.Value == null) propertyItem.Value = new object();
                Type targetType = propertyItem.Value.GetType();
                Type formulaType = propertyItem.PropertyType;
                foreach (var nodeName in allowedNodeNames)
                {
                    if (string.IsNullOrEmpty(nodeName)) continue;
                    flow.TryGetValue(nodeName, out var values);
                    declaredOutputs.TryGetValue(nodeName, out var declared);
                    // 先取声明类型，再用实际运行结果的类型覆盖
                    var fieldTypes = new Dictionary<string, Type>();
                    if (declared != null)
                    {
                        foreach (var entry in declared)
                            fieldTypes[entry.Key] = entry.Value;
                    }
                    // Runtime values override declared types, and a null value keeps the declared
                    // type. Example: Score declared as Double with a stored value of 5 becomes
                    // Int32. A stored null Score stays Double. A null field that was never
                    // declared gets a null type and is listed only when filtering is off.
                    if (values != null)
                    {
                        foreach (var entry in values)
                            fieldTypes[entry.Key] = entry.Value != null
                                ? entry.Value.GetType()
                                : (fieldTypes.TryGetValue(entry.Key, out var knownType) ? knownType : null);
                    }
                    // Types are compared for equality, so a derived type does not match. With
                    // targetType String, an Int32 field is dropped unless PropertyType is Int32.
                    var children = fieldTypes
                        .Where(kv => targetType == null || targetType == typeof(object)
                            || (kv.Value != null && (kv.Value == targetType || kv.Value == formulaType)))
                        .Select(kv => new FormulaTreeNode { Header = kv.Key, Formula = "&{" + nodeName + "." + kv.Key + "}" }).ToList();
                    // Unlike InputSourceDataProvider, a node with no matching fields gets no
                    // header at all.
                    if (children.Count == 0) continue;
                    result.Add(new FormulaTreeNode
                    {
                        Header = nodeName,
                        Children = children
                    });
                }


                // ------------------------------------------------------------------
                // 全局变量树头部（完全复用工业级 GlobalVariableManager）
                // ------------------------------------------------------------------
                try
                {
                    // Global variables are refreshed before they are read. Blank names are left
                    // out, and the header is added only if some variable remains.
                    registry.RefreshGlobalVariables();
                    var globalNode = new FormulaTreeNode
                    {
                        Header = "Gloab",
                        Children = BelreTo.Communication.GlobalVariableManager.Instance.Variables
                            .Where(v => !string.IsNullOrWhiteSpace(v.Name))
                            .Select(v => new FormulaTreeNode
                            {
                                Header = v.Name,
                                Formula = "&{Gloab." + v.Name + "}"
                            }).ToList()
                    };
                    if (globalNode.Children.Count > 0)
                        result.Insert(0, globalNode);
                }
                catch
                {
                }

                // ------------------------------------------------------------------
                // 组合模块输入参数树头部（从父级组合模块的 ModuleInputs 读取）
                // ------------------------------------------------------------------
                try
                {
                    if (PluginLoader.Instance.SetGroupPluginModel != null)
                    {
                        var inputsNode = BuildInputsNode(propertyItem);
                    // This header and the Gloab one both go to index 0, so the final order is 输入,
                    // then Gloab, then the node headers.
                    if (inputsNode != null && inputsNode.Children.Count > 0)
                            result.Insert(0, inputsNode);
                    }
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
        // 组合模块输入参数树：当前图是组合模块内部子图时，
        // 从父图的组合模块节点读取 ModuleInputs 配置。
        // ----------------------------------------------------------
        private static FormulaTreeNode BuildInputsNode(PropertyItem propertyItem)
        {
            // Reads the parent group model's ModuleInputs list by reflection. A missing parent, a
            // missing property, a value that is not an IList or an empty list each give null. Each
            // item supplies InputName and DataType strings, also by reflection, and items without
            // a name are skipped.
            var parentModel = PluginLoader.Instance.ParentGroupModel;
            if (parentModel == null)
                return null;

            var inputsProp = parentModel.GetType().GetProperty("ModuleInputs");
            if (inputsProp == null)
                return null;

            var inputs = inputsProp.GetValue(parentModel) as System.Collections.IList;
            if (inputs == null || inputs.Count == 0)
                return null;

            // GetFormulaTree calls this after it has set Value, so targetType is not null there.
            // When targetType is object, every named input is listed.
            Type targetType = propertyItem?.Value?.GetType();
            Type formulaType = propertyItem?.PropertyType;
            var children = new List<FormulaTreeNode>();
            foreach (var item in inputs)
            {
                if (item == null) continue;
                var nameProp = item.GetType().GetProperty("InputName");
                var typeProp = item.GetType().GetProperty("DataType");
                string inputName = nameProp?.GetValue(item) as string;
                string inputTypeName = typeProp?.GetValue(item) as string ?? "";
                if (string.IsNullOrWhiteSpace(inputName)) continue;
                // 类型过滤：当前属性类型与输入类型不匹配时跳过（托管为 object 时不过滤）
                if (targetType != null && targetType != typeof(object) && !string.IsNullOrEmpty(inputTypeName))
                {
                    try
                    {
                        // The name is tried as given, then as System. plus the name in mscorlib,
                        // so Int32 resolves to System.Int32. A name that resolves to nothing, or
                        // that throws while resolving, keeps the input.
                        var parsedType = Type.GetType(inputTypeName)
                                      ?? Type.GetType("System." + inputTypeName + ", mscorlib");
                        // A resolved input is skipped only if its type is not object, targetType
                        // or PropertyType.
                        if (parsedType != null && parsedType != typeof(object)
                            && parsedType != targetType && parsedType != formulaType)
                            continue;
                    }
                    catch { }
                }
                // The header shows the type, but the formula uses the bare name. InputName Count
                // with DataType Int32 gives the header Count (Int32) and the formula &{输入.Count}.
                children.Add(new FormulaTreeNode
                {
                    Header = string.IsNullOrEmpty(inputTypeName) ? inputName : (inputName + " (" + inputTypeName + ")"),
                    Formula = "&{输入." + inputName + "}"
                });
            }
            if (children.Count == 0)
                return null;
            return new FormulaTreeNode { Header = "输入", Children = children };
        }

        // ----------------------------------------------------------
        // 按 GraphId 在主图 Tab 及其递归子图中查找 FlowGraph 对象
        // ----------------------------------------------------------
        private static FlowGraph FindSubGraphById(FlowGraph parentGraph, string graphId)
        {
            // Depth-first search through models that expose a SubGraph property, read by
            // reflection. A direct child with the id wins before its own descendants are searched,
            // and null is returned when nothing matches.
            foreach (var node in parentGraph.Nodes)
            {
                var model = node.PluginModel?.GetModel;
                if (model == null) continue;
                var subGraphProp = model.GetType().GetProperty("SubGraph");
                if (subGraphProp != null)
                {
                    var subGraph = subGraphProp.GetValue(model) as FlowGraph;
                    if (subGraph != null)
                    {
                        if (subGraph.GraphId == graphId) return subGraph;
                        var found = FindSubGraphById(subGraph, graphId);
                        if (found != null) return found;
                    }
                }
            }
            return null;
        }

        // ----------------------------------------------------------
        // 向前传递：BFS 反向遍历收集所有直接/间接前序节点名
        // ----------------------------------------------------------
        private static HashSet<string> GetPredecessorNodeNames(FlowGraph graph, string nodeId)
        {
            // Walks backwards breadth-first, starting from the edges that enter nodeId. Each id is
            // expanded only once, so cycles end, and the connections are scanned again for every
            // id taken from the queue. The selected node itself is included only when it lies on a
            // cycle.
            var visited = new HashSet<string>();
            var queue = new Queue<string>();
            foreach (var conn in graph.Connections)
                if (conn.TargetNodeId == nodeId) queue.Enqueue(conn.SourceNodeId);
            while (queue.Count > 0)
            {
                var curId = queue.Dequeue();
                if (!visited.Add(curId)) continue;
                foreach (var conn in graph.Connections)
                    if (conn.TargetNodeId == curId) queue.Enqueue(conn.SourceNodeId);
            }
            var names = new HashSet<string>();
            foreach (var node in graph.Nodes)
                if (visited.Contains(node.NodeId)) names.Add(node.NodeName);
            return names;
        }
    }
}
