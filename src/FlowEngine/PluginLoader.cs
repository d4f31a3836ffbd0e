/*
 * Finds flow node plugin types by scanning assemblies and creates their instances by display name.
 * It also holds the editor's open flow tabs and answers navigation queries over their graphs.
 * LoadFrom runs once: it loads DLLs under the plugin directory, then scans every non-dynamic
 * assembly in the app domain, and ScanAssembly records each concrete IFlowNodePlugin type carrying
 * a PluginAttribute in a list and a case-insensitive name map. CreateInstance, GetDescriptor and
 * the NodePluginInfo methods read those records, so they find nothing before LoadFrom. The
 * navigation methods follow a graph's connections from a source node, and IDGetNextPlugins also
 * searches nested subgraphs reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEditor.Plugins;
using BelreTo.FlowEngine.Execution;
using BelreTo.FlowEngine.Interfaces;

namespace BelreTo.FlowEngine
{
    public class PluginLoader : IPluginLoader
    {
        /// <summary>
        /// Flow lookups search this collection on different keys: GetFlowTab by tab Name,
        /// GetPluginTool by GraphName, IDGetNextPlugins by GraphId.
        /// </summary>
        public ObservableCollection<FlowTabItem> FlowTabs { get; set; } = new ObservableCollection<FlowTabItem>();

        /// <summary>
        /// Keeps discovery order, with at most one descriptor per plugin type; GetAllPluginInfos
        /// reports them in this order.
        /// </summary>
        private readonly List<PluginDescriptor> _descriptors = new List<PluginDescriptor>();
        /// <summary>
        /// If two types share a display name, the one scanned later replaces the earlier here,
        /// while both stay in _descriptors.
        /// </summary>
        private readonly Dictionary<string, PluginDescriptor> _byName
            = new Dictionary<string, PluginDescriptor>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// volatile so that the unlocked first check in LoadFrom sees the value written inside the
        /// lock.
        /// </summary>
        private volatile bool _loaded = false;

        /// <summary>
        /// The Lazy is built in thread-safe mode, so concurrent first reads all get the same
        /// instance.
        /// </summary>
        public static PluginLoader Instance => _instance.Value;


        // 用于临时传递参数执行某个逻辑
        public FlowGraph SetGroupPluginModel { get; set; } // 用于存储当前需要设置的GroupPlugin
        public BasePluginModel ParentGroupModel { get; set; } // 主组节点的插件模型
        public FlowNode SelectFlow { get; set; }

        /// <summary>
        /// 根据名称获取FlowTabItem
        /// </summary>
        public FlowTabItem GetFlowTab(string flowName)
        {
            if (string.IsNullOrEmpty(flowName)) return null;
            // Exact, case-sensitive match on Name; when names repeat, the first tab wins.
            return FlowTabs.FirstOrDefault(t => t.Name == flowName);
        }

        /// <summary>
        /// 获取流程执行器
        /// </summary>
        public FlowExecutor GetFlowExecutor(string flowName)
        {
            var tab = GetFlowTab(flowName);
            if (tab?.Graph == null) return null;
            // A new executor is built on every call, over the tab's current Graph.
            return new FlowExecutor(tab.Graph);
        }

        /// <summary>
        /// 获取所有流程名称
        /// </summary>
        public List<string> GetFlowNames()
        {
            return FlowTabs.Select(t => t.Name).ToList();
        }
        public IReadOnlyList<PluginDescriptor> Descriptors => _descriptors;
        public bool IsLoaded => _loaded;
        public void LoadFrom(string pluginsPath)
        {
            // Checked twice around the lock: the first call wins, and later calls do nothing, even
            // with another path. _loaded is set only after scanning, so a second caller waits on
            // the lock until the descriptors are complete.
            if (_loaded) return;
            lock (_scanLock)
            {
                if (_loaded) return;

                // 插件放在插件目录及其任意子目录中（连同它的依赖库）即可被发现。
                if (Directory.Exists(pluginsPath))
                {
                    // 同名插件只加载第一次出现的那个，可来自任意子目录。
                    HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Every DLL in the tree is listed and then filtered by file name below; both
                    // the Plugins. prefix test and the duplicate test ignore case.
                    foreach (string dllPath in Directory.GetFiles(pluginsPath, "*.dll", SearchOption.AllDirectories))
                    {
                        string fileName = Path.GetFileName(dllPath);
                        if (!fileName.StartsWith("Plugins.", StringComparison.OrdinalIgnoreCase))
                        {
                            continue; // 只加载以 Plugins. 开头的插件文件
                        }
                        if (!seenNames.Add(fileName))
                        {
                            AppLogger.Warning($"插件 {fileName} 在多个子目录中重复出现，跳过: {dllPath}", "插件加载");
                            continue;
                        }
                        // A load or scan exception is logged and the loop moves on, so one bad DLL
                        // does not stop the other files from loading.
                        try
                        {
                            Assembly asm = Assembly.LoadFrom(dllPath);
                            // 只有扫到合法插件类型才算加载成功，否则给出提示。
                            if (!ScanAssembly(asm))
                                AppLogger.Warning($"插件 {fileName} 未发现任何插件类型（检查 [Plugin] 标注或依赖是否齐全）", "插件加载");
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error($"插件加载失败 {fileName}: {ex.Message}", ex, "插件加载");
                            System.Diagnostics.Debug.WriteLine($"[PluginLoader] {dllPath}: {ex}");
                        }
                    }
                }
                else
                {
                    AppLogger.Warning($"插件目录不存在，已跳过插件扫描: {pluginsPath}", "插件加载");
                }

                // 根据主程序当前加载的所有程序集做 Attribute 扫描（兜底已加载的插件程序集）
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Assemblies loaded by the loop above are also in the domain and are scanned
                    // again; the PluginType check in ScanAssembly keeps that from adding
                    // duplicates. Dynamic assemblies are skipped and any error is ignored.
                    try { if (!asm.IsDynamic) ScanAssembly(asm); } catch { }
                }

                AppLogger.Info($"插件加载完成，共 {_descriptors.Count} 个流程节点插件", "插件加载");
                _loaded = true;
            }
        }

        /// <summary>
        /// Returns true when the assembly has at least one qualifying type, even if every such type
        /// was already registered before.
        /// </summary>
        private bool ScanAssembly(Assembly asm)
        {
            bool addedAny = false;
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the ones that loaded are still scanned; the failed
                // slots come back null and are dropped.
                types = (ex.Types ?? Array.Empty<Type>()).Where(t => t != null).ToArray();
            }
            catch
            {
                return false;
            }

            foreach (Type type in types)
            {
                try
                {
                    PluginAttribute attr = type.GetCustomAttribute<PluginAttribute>();
                    if (attr == null) continue;
                    // Abstract classes and interfaces, which reflection also reports as abstract,
                    // are left out because CreateInstance could not construct them.
                    if (typeof(IFlowNodePlugin).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        addedAny = true;
                        if (!_descriptors.Any(d => d.PluginType == type))
                        {
                            PluginDescriptor desc = new PluginDescriptor { PluginType = type, Attribute = attr };
                            _descriptors.Add(desc);
                            _byName[attr.DisplayName] = desc;
                        }
                    }
                }
                catch { }
            }
            return addedAny;
        }

        /// <summary>
        /// 按 DisplayName 动态创建一个节点插件实例
        /// </summary>
        public IFlowNodePlugin CreateInstance(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return null;
            if (_byName.TryGetValue(displayName, out PluginDescriptor desc))
            {
                // Activator needs a public parameterless constructor; if construction throws, or
                // the object is not an IFlowNodePlugin, the result is null.
                try { return Activator.CreateInstance(desc.PluginType) as IFlowNodePlugin; }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[PluginLoader] Create {displayName}: {ex.Message}"); return null; }
            }
            return null;
        }

        public PluginDescriptor GetDescriptor(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return null;
            _byName.TryGetValue(displayName, out PluginDescriptor desc);
            return desc;
        }


        /// <summary>
        /// Category is filled from NodeShape and Group from the descriptor's Category; PluginId is
        /// built from the display name by GuidGenerator.
        /// </summary>
        public List<NodePluginInfo> GetAllPluginInfos() // IPluginLoader
        {
            return _descriptors.Select(d => new NodePluginInfo
            {
                PluginId = GuidGenerator.GenerateGuidFromValue(d.DisplayName).ToString(),
                DisplayName = d.DisplayName,
                Category = d.NodeShape,
                IconGeometry = d.IconGeometry,
                Description = d.Attribute.Description,
                Group = d.Category,
                IsSubFlowNode = d.IsSubFlowNode,
                VisionCategory = d.VisionCategory,
            }).ToList();
        }

        /// <summary>
        /// Same field mapping as GetAllPluginInfos, for one name looked up without regard to case.
        /// </summary>
        public NodePluginInfo GetPluginInfo(string displayName) // IPluginLoader
        {
            var desc = GetDescriptor(displayName);
            if (desc == null) return null;
            return new NodePluginInfo
            {
                PluginId = GuidGenerator.GenerateGuidFromValue(desc.DisplayName).ToString(),
                DisplayName = desc.DisplayName,
                Category = desc.NodeShape,
                IconGeometry = desc.IconGeometry,
                Description = desc.Attribute.Description,
                Group = desc.Category,
                IsSubFlowNode = desc.IsSubFlowNode,
                VisionCategory = desc.VisionCategory,
            };
        }


        /// <summary>
        /// Matches the flow by GraphName, not GraphId, and returns the PluginModel of the first
        /// outgoing connection whose target node exists. It gives null when the flow is unknown or
        /// no target is found.
        /// </summary>
        public IFlowNodePlugin GetPluginTool(string flowName, string nodeId) // IPluginLoader
        {
            var flow = FlowTabs.FirstOrDefault(x => x.Graph?.GraphName == flowName)?.Graph;
            var nextConnections = flow?.Connections?.Where(c => c.SourceNodeId == nodeId).ToList();
            if (nextConnections == null) return null;
            foreach (var conn in nextConnections)
            {
                FlowNode nextNode = flow?.GetNode(conn.TargetNodeId);
                if (nextNode != null)
                {
                    return nextNode.PluginModel;
                }
            }
            return null;
        }


        /// <summary>
        /// Matches the flow by GraphId, falling back to nested subgraphs, and returns the targets
        /// of all outgoing connections in connection order. Missing targets are skipped; an unknown
        /// flow or any exception gives an empty list, never null.
        /// </summary>
        public List<FlowNode> IDGetNextPlugins(string flowId, string nodeId) // IPluginLoader
        {
            var nextNodes = new List<FlowNode>();
            try
            {
                // 优先匹配主流程；主流程找不到时再在子流程（XxGroup 节点内的流程）中查找。
                var flow = FlowTabs.FirstOrDefault(x => x.Graph?.GraphId == flowId)?.Graph
                           ?? FindSubGraph(FlowTabs, flowId);
                if (flow == null) return nextNodes;

                var nextConnections = flow.Connections.Where(c => c.SourceNodeId == nodeId).ToList();
                foreach (var conn in nextConnections)
                {
                    FlowNode nextNode = flow.GetNode(conn.TargetNodeId);
                    if (nextNode != null)
                        nextNodes.Add(nextNode);
                }
            }
            catch (Exception)
            {
                return nextNodes;
            }
            return nextNodes;
        }

        /// <summary>
        /// 在所有流程图及其层层嵌套的子流程中查找指定 GraphId 的子流程图
        /// （子流程图挂在某个 Plugin*/…Group 节点的 PluginModel.SubGraph 上）。
        /// </summary>
        private static FlowGraph FindSubGraph(ObservableCollection<FlowTabItem> tabs, string subFlowId)
        {
            // Searches tabs in order and returns the first match; the top-level graphs themselves
            // are never compared, only subgraphs found inside their nodes.
            if (tabs == null || string.IsNullOrEmpty(subFlowId)) return null;
            foreach (var t in tabs)
            {
                if (t?.Graph?.Nodes == null) continue;
                FlowGraph found = FindSubGraphInGraph(t.Graph, subFlowId);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Depth-first: each node's own subgraph is compared before the search descends into it,
        /// and nodes are visited in list order.
        /// </summary>
        private static FlowGraph FindSubGraphInGraph(FlowGraph graph, string subFlowId)
        {
            if (graph?.Nodes == null) return null;
            foreach (var node in graph.Nodes)
            {
                object model = node.PluginModel?.GetModel;
                FlowGraph sub = TryGetSubGraph(model);
                if (sub == null) continue;
                if (sub.GraphId == subFlowId) return sub;
                FlowGraph inner = FindSubGraphInGraph(sub, subFlowId);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>通过反射读取 PluginModel 上的 SubGraph 属性（各 …Group 插件的子流程图）。</summary>
        private static FlowGraph TryGetSubGraph(object pluginModel)
        {
            if (pluginModel == null) return null;
            try
            {
                // Any model with a public property named SubGraph holding a FlowGraph counts. Any
                // other value, or a reflection failure such as an ambiguous property, gives null.
                var prop = pluginModel.GetType().GetProperty("SubGraph");
                return prop?.GetValue(pluginModel) as FlowGraph;
            }
            catch
            {
                return null;
            }
        }




        private static readonly Lazy<PluginLoader> _instance = new Lazy<PluginLoader>(() => new PluginLoader(), true);
        public PluginLoader() { }
        private readonly object _scanLock = new object();
    }
}
