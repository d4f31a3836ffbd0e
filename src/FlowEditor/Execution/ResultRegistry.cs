/*
 * Keeps node outputs for flow runs in a three-level map: flow id, then node name, then property
 * name, then value, with each registry guarded by its own lock. Main and Debug are separate
 * registries, each with its own map. Initialize subscribes both to the global variable manager so
 * they mirror global variables under the reserved GlobalVariablesKey entry. There each variable
 * becomes a node whose Value, DataType and Note are its properties. Nodes write with SetResult and
 * SetInputVariable, and bindings read through ResolveFormula, which turns an &{...} formula into a
 * GetValue lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelreTo.Communication;

namespace BelreTo.FlowEditor.Execution
{
    public class ResultRegistry
    {
        /// <summary>
        /// Outer key is a flow id or GlobalVariablesKey, middle key a node name or variable name,
        /// inner key a property name; every member of this class touches it only inside _lock.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, Dictionary<string, object>>> _store
            = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();
        private readonly object _lock = new object();

        /// <summary>
        /// Reserved flow key: ResolveFormula treats a first segment equal to it as a global lookup,
        /// and ClearAllFlows, FlowCount and FlowIds skip it.
        /// </summary>
        public const string GlobalVariablesKey = "Gloab";

        public static ResultRegistry Main { get; } = new ResultRegistry();
        public static ResultRegistry Debug { get; } = new ResultRegistry();


        /// <summary>
        /// Set by InitializeInstance so that the VariablesChanged handler is attached to a registry
        /// only once, however often Initialize is called.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Until this or RefreshGlobals runs, a registry has no global entry, and global formulas
        /// resolve to null.
        /// </summary>
        public static void Initialize()
        {
            Main.InitializeInstance();
            Debug.InitializeInstance();

        }
        /// <summary>
        /// Rebuilds the global entry of both registries on demand, whether or not they were
        /// initialized.
        /// </summary>
        public static void RefreshGlobals()
        {
            Main.RefreshGlobalVariables();
            Debug.RefreshGlobalVariables();
        }


        public void InitializeInstance()
        {
            if (_initialized) return;
            _initialized = true;
            // Subscribing first and refreshing after leaves no gap in which a variable change
            // could go unseen.
            GlobalVariableManager.Instance.VariablesChanged += RefreshGlobalVariables;
            RefreshGlobalVariables();
        }


        // ── 基础读写 ──────────────────────────────────────────────────────────

        public void SetResult(string graphId, string nodeId, string nodeName,
            Dictionary<string, object> results)
        {
            // Results are keyed by nodeName, and a later call with the same name replaces the
            // whole dictionary rather than merging. A null results is stored as an empty
            // dictionary, so GetResult then returns an empty dictionary, not null.
            if (string.IsNullOrEmpty(graphId) || string.IsNullOrEmpty(nodeName)) return;
            lock (_lock)
            {
                if (!_store.TryGetValue(graphId, out var nodeDict))
                { nodeDict = new Dictionary<string, Dictionary<string, object>>();
                    _store[graphId] = nodeDict; 
                }
                nodeDict[nodeName] = results ?? new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Unlike SetResult, this merges one value into a fixed input node entry of the flow,
        /// creating the flow and that entry on first use; repeating a varName overwrites only that
        /// key.
        /// </summary>
        public void SetInputVariable(string graphId, string varName, object value)
        {
            if (string.IsNullOrEmpty(graphId) || string.IsNullOrEmpty(varName)) return;
            lock (_lock)
            {
                if (!_store.TryGetValue(graphId, out var nodeDict))
                    _store[graphId] = nodeDict = new Dictionary<string, Dictionary<string, object>>();

                if (!nodeDict.TryGetValue("输入", out Dictionary<string, object> inputDict))
                {
                    inputDict = new Dictionary<string, object>();
                    nodeDict["输入"] = inputDict;
                }
                inputDict[varName] = value;
            }
        }

        /// <summary>
        /// The outer dictionary is new, but each per-node dictionary in it is the instance held in
        /// the store, so edits to one show up in the registry. An empty id or unknown flow yields
        /// an empty dictionary, never null.
        /// </summary>
        public void GetFlowResults(string graphId, out Dictionary<string, Dictionary<string, object>> flowResults)
        {
            flowResults = new Dictionary<string, Dictionary<string, object>>();
            if (string.IsNullOrEmpty(graphId)) return;

            lock (_lock)
            {
                if (_store.TryGetValue(graphId, out var nodeDict))
                {
                    foreach (var kv in nodeDict)
                        flowResults[kv.Key] = kv.Value;
                }
            }

        }
        /// <summary>
        /// Returns the stored dictionary itself, or null when the flow or the node is absent.
        /// </summary>
        public Dictionary<string, object> GetResult(string graphId, string nodeName)
        {
            lock (_lock)
            {
                if (_store.TryGetValue(graphId, out var nodeDict) &&
                    nodeDict.TryGetValue(nodeName, out var results))
                    return results;
            }
            return null;
        }
        /// <summary>
        /// Null means either that the path is missing or that the stored value is null; callers
        /// cannot tell the two apart.
        /// </summary>
        public object GetValue(string graphId, string nodeName, string propertyName)
        {
            lock (_lock)
            {
                if (_store.TryGetValue(graphId, out var nodeDict) &&
                    nodeDict.TryGetValue(nodeName, out var results) &&
                    results.TryGetValue(propertyName, out var val))
                    return val;
            }
            return null;
        }

        /// <summary>
        /// The variable list is read before the lock, then the global entry is cleared and rebuilt,
        /// so deleted variables disappear. Blank names are skipped, a repeated name keeps its last
        /// item, and a null Note becomes an empty string. Example: a variable Speed with value 5
        /// becomes _store[GlobalVariablesKey]["Speed"]["Value"] = 5.
        /// </summary>
        public void RefreshGlobalVariables()
        {
            var globalVariables = GlobalVariableManager.Instance.Variables;
            lock (_lock)
            {
                if (!_store.TryGetValue(GlobalVariablesKey, out var nodeDict))
                    _store[GlobalVariablesKey] = nodeDict = new Dictionary<string, Dictionary<string, object>>();
                nodeDict.Clear();
                foreach (var item in globalVariables)
                {
                    if (string.IsNullOrWhiteSpace(item.Name))
                        continue;

                    nodeDict[item.Name] = new Dictionary<string, object>
                    {
                        ["Value"]    = item.Value,
                        ["DataType"] = item.DataType,
                        ["Note"]     = item.Note ?? ""
                    };
                }
            }

        }
        // 解析属性绑定公式
        public object ResolveFormula(string graphId, string formula)
        {
            // A formula is &{node.prop}, read from graphId, or &{flow.node.prop}, read from the
            // named flow, and no segment may contain '.' or '}'. For example, "&{Camera1.Image}"
            // returns GetValue(graphId, "Camera1", "Image"). Any other text comes back unchanged as
            // a literal. A well-formed formula with no stored value gives null.
            if (string.IsNullOrEmpty(formula)) return formula;
            // Both patterns are anchored and forbid '.' within a segment, so at most one of them
            // can match a given formula.
            string nodePattern = @"^&\{(?<node>[^\.}]+)\.(?<prop>[^\.}]+)\}$";
            string flowPattern = @"^&\{(?<flow>[^\.}]+)\.(?<node>[^\.}]+)\.(?<prop>[^\.}]+)\}$";
            var nodeMatch = Regex.Match(formula, nodePattern);
            var flowMatch = Regex.Match(formula, flowPattern);
 
            if (nodeMatch.Success)
            {
                string nodeName = nodeMatch.Groups["node"].Value;
                string prop = nodeMatch.Groups["prop"].Value;
                // In the two-part form with the global key, the second segment names a variable
                // and its Value field is returned; graphId plays no part.
                if (nodeName == GlobalVariablesKey)
                {
                    return GetValue(GlobalVariablesKey, prop, "Value");
                }
                else
                {
                    return GetValue(graphId, nodeName, prop);
                }
            }
            else if (flowMatch.Success)
            {
                // The three-part form ignores graphId; with the global key as flow, the last
                // segment may select any stored field, such as DataType or Note.
                string flowId = flowMatch.Groups["flow"].Value;
                string nodeName = flowMatch.Groups["node"].Value;
                string prop = flowMatch.Groups["prop"].Value;
                if (flowId == GlobalVariablesKey)
                {
                    return GetValue(GlobalVariablesKey, nodeName, prop);
                }

                return GetValue(flowId,nodeName, prop);
             
            }
            return formula;
        }
        // 清除节点的运行结果
        public void RemoveNodeResult(string graphId, string nodeName)
        {
            // Removing a node or flow that is not present does nothing.
            if (string.IsNullOrEmpty(graphId) || string.IsNullOrEmpty(nodeName)) return;
            lock (_lock)
            {
                if (_store.TryGetValue(graphId, out var nodeDict))
                    nodeDict.Remove(nodeName);
            }
        }

        /// <summary>
        /// 清除当前工程运行生成的注册表
        /// </summary>
        public void ClearFlow(string graphId)
        {
            // Passing GlobalVariablesKey removes the global entry too; it comes back only at the
            // next RefreshGlobalVariables.
            if (string.IsNullOrEmpty(graphId)) return;
            lock (_lock)
            {
                _store.Remove(graphId);
            }
        }

        public void ClearAllFlows()
        {
            lock (_lock)
            {
                // Keys are copied to a list first, because removing from a Dictionary while
                // enumerating its Keys throws.
                var keysToRemove = _store.Keys.Where(k => k != GlobalVariablesKey).ToList();
                foreach (var key in keysToRemove)
                    _store.Remove(key);
            }
        }
        public void Clear()
        {
            lock (_lock)
            {
                // Drops the globals as well; they reappear at the next RefreshGlobalVariables.
                _store.Clear();
            }
        }

        // ── 监控属性（PropertyGrid 展示）─────────────────────────────────────
        [Category("注册表监控")]
        [DisplayName("流程数")]
        [ReadOnly(true)]
        public int FlowCount
        {
            get { lock (_lock) { return _store.Keys.Count(k => k != GlobalVariablesKey); } }
        }

        [Category("注册表监控")]
        [DisplayName("流程ID列表")]
        [ReadOnly(true)]
        public string FlowIds
        {
            // Comma-separated in the dictionary's enumeration order; an empty string when only
            // globals are stored.
            get { lock (_lock) { return string.Join(", ", _store.Keys.Where(k => k != GlobalVariablesKey)); } }
        }

        [Category("注册表监控")]
        [DisplayName("全局变量数")]
        [ReadOnly(true)]
        public int GlobalVariableCount
        {
            get
            {
                lock (_lock)
                {
                    // Counts variable nodes in the global entry; 0 before the first refresh.
                    return _store.TryGetValue(GlobalVariablesKey, out var d) ? d.Count : 0;
                }
            }
        }

        [Category("注册表监控")]
        [DisplayName("已初始化")]
        [ReadOnly(true)]
        public bool IsInitialized { get { lock (_lock) { return _initialized; } } }

        [Category("注册表监控")]
        [DisplayName("内容快照")]
        [ReadOnly(true)]
        public string Snapshot
        {
            get
            {
                lock (_lock)
                {
                    var sb = new StringBuilder();
                    foreach (var flow in _store)
                    {
                        // Global entries print only their Value field, while flow nodes print
                        // every property they hold.
                        if (flow.Key == GlobalVariablesKey)
                        {
                            sb.AppendLine($"[全局变量 {GlobalVariablesKey}] {flow.Value.Count} 项");
                            foreach (var kv in flow.Value)
                            {
                                // A null inner dictionary prints as null instead of throwing.
                                object valObj = kv.Value != null && kv.Value.TryGetValue("Value", out var v) ? v : null;
                                sb.AppendLine($"    {kv.Key} = {DescribeValue(valObj)}");
                            }
                        }
                        else
                        {
                            sb.AppendLine($"[流程 {flow.Key}] 节点 {flow.Value.Count} 个");
                            foreach (var node in flow.Value)
                            {
                                sb.AppendLine($"    · {node.Key}（{node.Value.Count} 项）");
                                foreach (var kv in node.Value)
                                    sb.AppendLine($"        {kv.Key} = {DescribeValue(kv.Value)}");
                            }
                        }
                    }
                    // The placeholder text is returned only when the store has no keys at all; an
                    // existing but empty global entry still prints its header line.
                    return sb.Length == 0 ? "（空）" : sb.ToString();
                }
            }
        }

        /// <summary>把值转成监控面板可读的文本：基本类型原样，集合只显示类型和元素数，其余显示类型名。</summary>
        private static string DescribeValue(object v)
        {
            if (v is null) return "null";
            var t = v.GetType();
            // string is tested here, before the IEnumerable branch, because a string is also
            // enumerable and would otherwise be shown as a character count.
            bool isPrimitive = t.IsPrimitive || v is string || v is decimal || v is DateTime || t.IsEnum;
            if (isPrimitive) return v.ToString();

            if (v is System.Collections.IEnumerable e)
            {
                int n = 0;
                // Counting walks the whole collection, and from Snapshot it does so while the
                // registry lock is held.
                foreach (var _ in e) n++;
                return $"{t.Name}（{n} 项）";
            }
            return t.Name;
        }
    }
}
