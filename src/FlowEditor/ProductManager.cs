/*
 * Manages products stored as subdirectories of the products directory, each with a product.json
 * meta file, one .aas graph per flow, a flows.meta.json array of per-flow settings and a
 * global_vars.json snapshot. One shared instance tracks three names: the edited product, the run
 * product and the product whose global variables sit in memory. Create, delete and rename keep all
 * three in step. Switching the edited product saves the old product's flow metadata and variables,
 * releases its tabs, then loads the new product's flows into the shell's tabs and its variables.
 * Most operations catch exceptions and return false, null or empty instead.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.ProductModels;
using BelreTo.FlowEngine.Execution;

namespace BelreTo.FlowEditor
{
    /// <summary>
    /// 产品管理器 —— AAS 自研流程编辑器单例（流程编辑按产品 ActiveEditorShell 路由）。
    /// </summary>
    public class ProductManager
    {
        private static ProductManager _instance;
        /// <summary>
        /// Created on first access; every later caller gets this same instance, so the product-name
        /// states below are shared application-wide.
        /// </summary>
        public static ProductManager Instance => _instance ?? (_instance = new ProductManager());

        /// <summary>
        /// Extension of flow graph files; GetProductFlowStamp matches it ignoring case, while
        /// directory scans use the "*.aas" pattern.
        /// </summary>
        public const string FlowExtension = ".aas";

        /// <summary>
        /// Product open in the editor; empty when none is open or after that product is deleted.
        /// </summary>
        public string CurrentProductName { get; private set; } = "";

        /// <summary>
        /// Backing field for RunProductName, set by LoadProductToRun, SwitchProductBySequence,
        /// DeleteProduct and RenameProduct.
        /// </summary>
        private string _runProductName = "";
        /// <summary>
        /// Product whose global variables the global variable manager holds; decides which
        /// global_vars.json a save writes to, so one product's variables are not written into
        /// another product's directory.
        /// </summary>
        public string GlobalVarsOwnerProduct { get; private set; } = "";

        /// <summary>
        /// 产品列表结构发生变化（新建 / 删除 / 重命名）时触发；
        /// UI 侧据此刷新产品下拉列表。
        /// </summary>
        public event Action ProductListChanged;

        /// <summary>
        /// Called only after a create, delete or rename has already succeeded.
        /// </summary>
        private void RaiseProductListChanged()
        {
            // Subscriber exceptions are swallowed so a failing UI handler cannot turn a completed
            // file operation into a false result.
            try { ProductListChanged?.Invoke(); } catch { }
        }

        public static string ProductsPath => PathHelper.ProductsDir;

        public string RunProductName
        {
            get => _runProductName;
            private set => _runProductName = value;
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison; when both names are empty or equal this is false.
        /// </summary>
        public bool IsEditMode => CurrentProductName != RunProductName;

        /// <summary>
        /// 当前编辑产品绑定的 FlowEditorShellViewModel。流程文档数据（FlowTabs）
        /// 全部住在这个 ViewModel 实例里，ProductManager 负责加载/保存/切换产品。
        /// </summary>
        public FlowEditorShellViewModel ActiveEditorShell { get; private set; }

        /// <summary>
        /// 从磁盘加载产品的全部流程作为编辑器页签（带 TriggerType/LoopCount 等元数据）。
        /// </summary>
        private List<FlowTabItem> LoadEditorTabs(string productName)
        {
            // No registry is passed, so LoadFlow puts every loaded graph on ResultRegistry.Debug.
            return LoadAllFlows(productName);
        }

        /// <summary>
        /// Names are combined as given; only CreateProduct and RenameProduct sanitize the names
        /// they create.
        /// </summary>
        public string GetProductPath(string productName) => Path.Combine(ProductsPath, productName);
        public string GetProductMetaPath(string productName) => Path.Combine(ProductsPath, productName, "product.json");

        /// <summary>加载产品元数据 product.json。不存在则返回默认值。</summary>
        public ProductMeta LoadProductMeta(string productName)
        {
            try
            {
                var path = GetProductMetaPath(productName);
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var meta = JsonConvert.DeserializeObject<ProductMeta>(json);
                    if (meta != null)
                    {
                        // The stored Name is overridden by the directory name, so a product.json
                        // copied from another folder still reports the folder it lives in.
                        meta.Name = productName;
                        meta.MigrateLegacyFrames();
                        return meta;
                    }
                }
            }
            // An unreadable file gives null, so no caller saves a default meta over the stored
            // settings.
            catch { return null; }
            // A missing or empty (null-deserializing) file gives a default meta.
            return new ProductMeta { Name = productName };
        }

        /// <summary>保存产品元数据 product.json。写入失败返回 false。</summary>
        public bool SaveProductMeta(ProductMeta meta)
        {
            try
            {
                // A blank name is refused before any path is built.
                if (string.IsNullOrWhiteSpace(meta.Name)) return false;
                var dir = Path.Combine(ProductsPath, meta.Name);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var path = GetProductMetaPath(meta.Name);
                // The three home-frame fields are reset on the passed object itself before
                // serializing, so the written file carries 0 and empty strings for them and the
                // caller's instance changes too.
                meta.HomeFrameCount = 0;
                meta.HomeFrameNames = "";
                meta.HomeFrameShowDot = "";
                var json = JsonConvert.SerializeObject(meta, Formatting.Indented);
                File.WriteAllText(path, json);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 获取产品列表，按目录的字母表顺序排列。
        /// </summary>
        public List<string> GetProductList()
        {
            var result = new List<string>();
            try
            {
                if (Directory.Exists(ProductsPath))
                {
                    // Lists every subdirectory, whether or not it contains a product.json.
                    result = Directory.GetDirectories(ProductsPath)
                        .Select(d => Path.GetFileName(d))
                        .OrderBy(n => n)                 // 字母表顺序
                        .ToList();
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// 获取产品元数据列表（从每个子目录读取 product.json）。
        /// 次序按序号 asc, 名称 asc 排列，重复序号时也保证确定性。
        /// </summary>
        public List<ProductMeta> GetProductMetaList()
        {
            var result = new List<ProductMeta>();
            try
            {
                if (Directory.Exists(ProductsPath))
                {
                    foreach (var dir in Directory.GetDirectories(ProductsPath))
                    {
                        var name = Path.GetFileName(dir);
                        // Null here means an unreadable product.json; that product still appears,
                        // with default values, instead of being dropped.
                        var meta = LoadProductMeta(name);
                        if (meta == null) meta = new ProductMeta { Name = name };
                        result.Add(meta);
                    }
                    // Example: A (seq 1), B (seq 2), C (seq 1) sorts to A, C, B; equal sequences
                    // fall back to name order.
                    result = result.OrderBy(m => m.Sequence).ThenBy(m => m.Name).ToList();
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// 按设备产品序号查找匹配的产品。
        /// </summary>
        public ProductMeta GetProductBySequence(int sequence)
        {
            // Re-reads every product.json on each call; with duplicate sequences the first in
            // sorted order, the smallest name, wins.
            return GetProductMetaList().FirstOrDefault(m => m.Sequence == sequence);
        }

        /// <summary>创建产品</summary>
        public bool CreateProduct(string productName, int sequence = 0)
        {
            if (string.IsNullOrWhiteSpace(productName)) return false;
            try
            {
                // The sanitized name, not the input, becomes the directory and meta name, so the
                // product is later found under the name PathHelper returns.
                var safeName = SanitizeName(productName);
                var dir = Path.Combine(ProductsPath, safeName);
                // An existing directory, even one without product.json, counts as a taken name.
                if (Directory.Exists(dir)) return false;

                Directory.CreateDirectory(dir);

                var meta = new ProductMeta { Name = safeName, Sequence = sequence };
                // A failed meta write returns false after the directory was already created, and
                // no list-changed event is raised.
                if (!SaveProductMeta(meta)) return false;

                RaiseProductListChanged();
                return true;
            }
            catch { return false; }
        }

        /// <summary>删除产品</summary>
        public bool DeleteProduct(string productName)
        {
            if (string.IsNullOrWhiteSpace(productName)) return false;
            try
            {
                // The name is used exactly as given, without sanitizing, to find the directory.
                var dir = Path.Combine(ProductsPath, productName);
                if (!Directory.Exists(dir)) return false;

                // Recursive, so the product's flows, metadata and global variables go together.
                Directory.Delete(dir, true);

                // Clearing these names leaves owner-based saves with no product to write to, so
                // they do not recreate the deleted directory.
                if (CurrentProductName == productName) CurrentProductName = "";
                if (RunProductName == productName) RunProductName = "";
                if (GlobalVarsOwnerProduct == productName) GlobalVarsOwnerProduct = "";

                RaiseProductListChanged();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 重命名产品。
        /// 更新 product.json 中的 Name 字段和 CurrentProductName/RunProductName/GlobalVarsOwnerProduct。
        /// </summary>
        public bool RenameProduct(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return false;

            try
            {
                // Only the new name is sanitized; the old name must match the existing directory
                // exactly.
                var safeNewName = SanitizeName(newName);
                var oldDir = Path.Combine(ProductsPath, oldName);
                var newDir = Path.Combine(ProductsPath, safeNewName);

                if (!Directory.Exists(oldDir)) return false;
                if (Directory.Exists(newDir)) return false; // 目标名已存在

                // The move carries every file along; product.json is then re-read from the new
                // location.
                Directory.Move(oldDir, newDir);

                // 更新 product.json 中的 Name（目录已移动，从新目录读取）
                var meta = LoadProductMeta(safeNewName);
                // Null means product.json could not be read; the file is then left as it is rather
                // than replaced by a default.
                if (meta != null)
                {
                    meta.Name = safeNewName;
                    SaveProductMeta(meta);
                }

                // 更新当前/编辑产品状态
                if (CurrentProductName == oldName)
                    CurrentProductName = safeNewName;
                // Each state is compared with the unsanitized old name, the form in which it was
                // stored.
                if (RunProductName == oldName)
                    RunProductName = safeNewName;
                // 全局变量的归属产品也跟随，之后保存变量写入新目录。
                if (GlobalVarsOwnerProduct == oldName)
                    GlobalVarsOwnerProduct = safeNewName;

                RaiseProductListChanged();
                return true;
            }
            catch { return false; }
        }

        /// <summary>更新产品的序号。</summary>
        public bool SetProductSequence(string productName, int sequence)
        {
            // An unreadable product.json gives null and false, keeping its other settings; a
            // missing one gives a default meta that the save below then creates on disk.
            var meta = LoadProductMeta(productName);
            if (meta == null) return false;
            meta.Sequence = sequence;
            return SaveProductMeta(meta);
        }

        /// <summary>
        /// Home 页画面配置是产品配置的一部分，和流程编辑解耦。
        /// </summary>
        public event Action HomeFrameConfigChanged;

        public ProductMeta GetHomeFrameConfig(string productName)
        {
            // An empty or null name skips disk access; the result then has Name "" and
            // SaveHomeFrameConfig refuses it.
            var meta = string.IsNullOrEmpty(productName) ? null : LoadProductMeta(productName);
            return meta ?? new ProductMeta { Name = productName ?? "" };
        }

        public bool SaveHomeFrameConfig(ProductMeta meta)
        {
            if (meta == null || string.IsNullOrWhiteSpace(meta.Name)) return false;
            if (!SaveProductMeta(meta)) return false;
            // Raised only after a successful write, so listeners reload configuration that is
            // already on disk.
            HomeFrameConfigChanged?.Invoke();
            return true;
        }

        /// <summary>从产品目录读取 *.aas 流程编辑文件名列表。</summary>
        public List<string> GetFlowFiles(string productName)
        {
            var result = new List<string>();
            try
            {
                var productDir = Path.Combine(ProductsPath, productName);
                if (Directory.Exists(productDir))
                {
                    // Case-insensitive set, so names differing only in letter case collapse to one
                    // entry before sorting.
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var aasFile in Directory.GetFiles(productDir, "*.aas"))
                        names.Add(Path.GetFileNameWithoutExtension(aasFile));
                    result = names.OrderBy(n => n).ToList();
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// 计算产品流程指纹（流程文件与 flows.meta.json 的数量 | 最大写入时间），
        /// 用于判断产品流程是否发生变化。
        /// </summary>
        public string GetProductFlowStamp(string productName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(productName)) return "";
                var productDir = Path.Combine(ProductsPath, productName);
                if (!Directory.Exists(productDir)) return "";

                long maxTicks = 0;
                int count = 0;
                // Counts every .aas file (any case) plus flows.meta.json and keeps the newest UTC
                // write time; two flows and the meta file, the newest written at ticks T, give
                // "3|T", and adding, deleting or rewriting any of them changes the string.
                foreach (var file in Directory.GetFiles(productDir))
                {
                    var ext = Path.GetExtension(file);
                    var fileName = Path.GetFileName(file);
                    var isFlow = ext.Equals(FlowExtension, StringComparison.OrdinalIgnoreCase);
                    var isMeta = fileName.Equals("flows.meta.json", StringComparison.OrdinalIgnoreCase);
                    if (!isFlow && !isMeta) continue;

                    count++;
                    var ticks = File.GetLastWriteTimeUtc(file).Ticks;
                    if (ticks > maxTicks) maxTicks = ticks;
                }
                // An existing directory with none of these files gives "0|0"; a blank name, a
                // missing directory or any error gives "".
                return count.ToString() + "|" + maxTicks.ToString();
            }
            catch { return ""; }
        }

        // ---------- 产品流程元数据(flows.meta.json)读写 ----------

        /// <summary>产品目录下的流程元数据文件路径(与 .aas 文件同目录)。</summary>
        public string GetFlowMetaPath(string productName) =>
            Path.Combine(ProductsPath, productName, "flows.meta.json");

        /// <summary>
        /// 全量保存产品的流程元数据(JSON 数组)。
        /// 传入产品当前全部 FlowTabItem(运行时 TriggerType 已驻留在 Tab 上),
        /// 序列化为数组保存。
        /// </summary>
        public void SaveFlowMetaMap(string productName, IEnumerable<FlowTabItem> tabs)
        {
            // A blank name returns without writing, which is the case when switching away from no
            // product.
            if (string.IsNullOrWhiteSpace(productName)) return;
            try
            {
                var productDir = Path.Combine(ProductsPath, productName);
                if (!Directory.Exists(productDir)) Directory.CreateDirectory(productDir);

                var list = new List<FlowMeta>();
                // A null tab sequence writes an empty JSON array, dropping all stored flow
                // metadata.
                foreach (var tab in tabs ?? Enumerable.Empty<FlowTabItem>())
                {
                    // TriggerType is stored as its integer value; LoadFlow casts it back to the
                    // enum.
                    var meta = new FlowMeta
                    {
                        Name = tab.Name,
                        TriggerType = (int)tab.TriggerType,
                        LoopCount = tab.LoopCount,
                        CanvasWidth = tab.CanvasWidth,
                        CanvasHeight = tab.CanvasHeight,
                        LoopIntervalMs = tab.LoopIntervalMs
                    };
                    list.Add(meta);
                    AppLogger.Info($"SaveFlowMeta: {tab.Name} TriggerType={tab.TriggerType} (int={(int)tab.TriggerType})", "ProductManager");
                }
                var raw = JsonConvert.SerializeObject(list, Formatting.Indented);
                // Overwrites the whole file, so entries for flows not among the tabs are removed.
                File.WriteAllText(GetFlowMetaPath(productName), raw);
                AppLogger.Info($"SaveFlowMeta: wrote {list.Count} entries to {GetFlowMetaPath(productName)}", "ProductManager");
            }
            catch (Exception ex)
            {
                AppLogger.Error("SaveFlowMeta 异常", ex, "ProductManager");
            }
        }

        /// <summary>
        /// 读取产品的流程元数据,返回 流程名 -> FlowMeta 映射。
        /// 文件不存在或解析失败返回空映射 —— 调用方按 FlowTabItem 默认值兜底。
        /// </summary>
        public Dictionary<string, FlowMeta> LoadFlowMetaMap(string productName)
        {
            // Ordinal comparer: lookups by flow name are case-sensitive, unlike the
            // case-insensitive file scan in GetFlowFiles.
            var map = new Dictionary<string, FlowMeta>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(productName)) return map;
            try
            {
                var path = GetFlowMetaPath(productName);
                if (!File.Exists(path))
                {
                    AppLogger.Info($"LoadFlowMeta: 文件不存在 {path}", "ProductManager");
                    return map;
                }
                var raw = File.ReadAllText(path);
                var list = JsonConvert.DeserializeObject<List<FlowMeta>>(raw);
                if (list != null)
                {
                    foreach (var meta in list)
                    {
                        // Entries with a null or empty name are skipped; a repeated name keeps the
                        // later entry.
                        if (!string.IsNullOrEmpty(meta?.Name))
                        {
                            map[meta.Name] = meta;
                            AppLogger.Info($"LoadFlowMeta: {meta.Name} TriggerType={meta.TriggerType} (int={meta.TriggerType})", "ProductManager");
                        }
                    }
                }
                AppLogger.Info($"LoadFlowMeta: loaded {map.Count} entries from {path}", "ProductManager");
            }
            catch (Exception ex)
            {
                // Errors are logged and the map built so far is returned, empty when reading or
                // parsing failed.
                AppLogger.Error("LoadFlowMeta 异常", ex, "ProductManager");
            }
            return map;
        }

        /// <summary>编辑模式下保存指定产品的某个流程(.aas)</summary>
        public bool SaveFlow(string productName, FlowTabItem tab)
        {
            if (string.IsNullOrWhiteSpace(productName) || tab == null) return false;
            try
            {
                var productDir = Path.Combine(ProductsPath, productName);
                if (!Directory.Exists(productDir)) Directory.CreateDirectory(productDir);
                // The file name is the tab name plus .aas; tab names are not sanitized here.
                var flowPath = Path.Combine(productDir, tab.Name + FlowExtension);
                // 所有流程编辑通过页签自己的 EditorVm 执行
                bool ok = tab.EditorVm?.ExportFlow(tab.Name, flowPath) ?? false;
                if (ok)
                {
                    // The metadata entry is written only after the graph file was exported
                    // successfully.
                    SaveFlowMetaSingle(productName, tab);
                }
                return ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// 追加/更新单条流程元数据到产品 meta 文件(SaveFlow 单个流程使用)。
        /// 与 SaveFlowMetaMap 不同,这里只更新一条,并保留其余流程的元数据。
        /// </summary>
        public void SaveFlowMetaSingle(string productName, FlowTabItem tab)
        {
            if (tab == null) return;
            try
            {
                // Read-modify-write: entries of other flows are kept and an entry with the same
                // name (case-sensitive) is replaced.
                var map = LoadFlowMetaMap(productName);
                map[tab.Name] = new FlowMeta
                {
                    Name = tab.Name,
                    TriggerType = (int)tab.TriggerType,
                    LoopCount = tab.LoopCount,
                    CanvasWidth = tab.CanvasWidth,
                    CanvasHeight = tab.CanvasHeight,
                    LoopIntervalMs = tab.LoopIntervalMs
                };
                var productDir = Path.Combine(ProductsPath, productName);
                if (!Directory.Exists(productDir)) Directory.CreateDirectory(productDir);
                // Written order follows dictionary enumeration, which is not guaranteed to match
                // tab order.
                var list = map.Values.ToList();
                var raw = JsonConvert.SerializeObject(list, Formatting.Indented);
                File.WriteAllText(GetFlowMetaPath(productName), raw);
            }
            catch { }
        }

        /// <summary>编辑模式下保存产品全部流程</summary>
        public bool SaveAllFlows(string productName, IEnumerable<FlowTabItem> tabs)
        {
            if (string.IsNullOrWhiteSpace(productName) || tabs == null) return false;
            try
            {
                var productDir = Path.Combine(ProductsPath, productName);
                if (!Directory.Exists(productDir)) Directory.CreateDirectory(productDir);

                // Names are collected before exporting so the cleanup below can tell current flows
                // from removed ones, ignoring case.
                var currentNames = new HashSet<string>(tabs.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);

                // 任一流程导出失败时返回 false，调用方据此保留未保存标记。
                bool allExported = true;
                foreach (var tab in tabs)
                {
                    var flowPath = Path.Combine(productDir, tab.Name + FlowExtension);
                    // Every tab is attempted even after a failure; the result only reports whether
                    // all succeeded.
                    if (!(tab.EditorVm?.ExportFlow(tab.Name, flowPath) ?? false)) allExported = false;
                }

                // Any .aas file whose name matches no current tab is deleted: tabs A and B with
                // A.aas, B.aas and C.aas on disk leave A.aas and B.aas. This runs even when an
                // export failed.
                foreach (var aasFile in Directory.GetFiles(productDir, "*.aas"))
                {
                    var fileName = Path.GetFileNameWithoutExtension(aasFile);
                    if (!currentNames.Contains(fileName))
                    {
                        // A file that cannot be deleted is skipped silently.
                        try { File.Delete(aasFile); } catch { }
                    }
                }

                // Rewrites the full metadata file from the tab list, after the graph files.
                SaveFlowMetaMap(productName, tabs);
                // 全局变量作为产品级配置与所有流程一起落盘；内存中的变量属于别的产品（如另一运行产品）时不写，
                // 以免覆盖本产品的变量。
                if (string.IsNullOrEmpty(GlobalVarsOwnerProduct) || GlobalVarsOwnerProduct == productName)
                    BelreTo.Communication.GlobalVariableManager.Instance.SaveSnapshot(GetGlobalVarsPath(productName));
                return allExported;
            }
            catch { return false; }
        }

        /// <summary>加载指定产品的某个流程为编辑器页签(兼容无 meta 调用)。</summary>
        public FlowTabItem LoadFlow(string productName, string flowName)
            => LoadFlow(productName, flowName, null, null);

        /// <summary>
        /// 加载指定产品的某个流程为编辑器页签。
        /// 从 .aas 读取 FlowGraph 后,将运行时元数据(TriggerType/LoopCount/Canvas)
        /// 从传入的 FlowMeta 填充到 FlowTabItem 上。
        /// </summary>
        public FlowTabItem LoadFlow(string productName, string flowName, FlowMeta meta, ResultRegistry registry = null)
        {
            if (string.IsNullOrWhiteSpace(productName) || string.IsNullOrWhiteSpace(flowName)) return null;
            try
            {
                var path = Path.Combine(ProductsPath, productName, flowName + FlowExtension);
                // A missing .aas file gives null, and LoadAllFlows then leaves that flow out.
                if (!File.Exists(path)) return null;

                var tab = new FlowTabItem(flowName);

                // 从产品元数据填充运行时属性
                if (meta != null)
                {
                    // The integer from flows.meta.json is cast straight to the enum; without meta
                    // the tab keeps FlowTabItem defaults.
                    tab.TriggerType = (BelreTo.FlowEditor.Models.TriggerType)meta.TriggerType;
                    tab.LoopCount = meta.LoopCount;
                    tab.CanvasWidth = meta.CanvasWidth;
                    tab.CanvasHeight = meta.CanvasHeight;
                    tab.LoopIntervalMs = meta.LoopIntervalMs;
                }

                // 已加载图的节点按 tab.EditorVm.Graph 的身份(GraphId/GraphName/Registry)初始化,
                // 再把节点与连线内容填进 EditorVm.Graph 实例(保留实例本身)。
                var graph = BelreTo.FlowEngine.Execution.FlowFileStore.Load(path);
                // If the file parses to null or the tab has no EditorVm, the tab is still returned
                // with its metadata but without the file's graph content.
                if (graph != null && tab.EditorVm != null)
                {
                    var existingGraph = tab.EditorVm.Graph;
                    // The registry is assigned before ClearFlow, so stale results are cleared from
                    // the registry this graph will actually use, Debug when none is passed.
                    existingGraph.Registry = registry ?? BelreTo.FlowEditor.Execution.ResultRegistry.Debug;
                    // 流程加载前清掉该图残留的输出结果。
                    existingGraph.Registry.ClearFlow(existingGraph.GraphId);
                    // The loaded graph takes the tab's own id and name, so anything keyed by the
                    // existing GraphId keeps matching after the content swap.
                    graph.GraphId = existingGraph.GraphId;       // 保留实例身份
                    graph.GraphName = existingGraph.GraphName;

                    // 节点按本图初始化、连线重映射后填进 Graph 实例(保留实例本身,只换内容),并触发 UI 重建;
                    // graph.Connections 为 null 时抛出,由外层 catch 返回 null。
                    tab.EditorVm.ReplaceGraphContent(graph);

                    // 刚加载完成的流程没有用户编辑过程,必须从干净基线开始。
                    tab.EditorVm?.MarkClean();
                }

                return tab;
            }
            catch { return null; }
        }

        /// <summary>加载指定产品的全部流程为编辑器页签(带 TriggerType/LoopCount,用于 UI 编辑)。</summary>
        public List<FlowTabItem> LoadAllFlows(string productName, BelreTo.FlowEditor.Execution.ResultRegistry registry = null)
        {
            var result = new List<FlowTabItem>();
            // File names drive the list: metadata entries without a matching .aas file are
            // ignored, and files without metadata use defaults.
            var flows = GetFlowFiles(productName);
            var metaMap = LoadFlowMetaMap(productName);
            foreach (var flowName in flows)
            {
                metaMap.TryGetValue(flowName, out var meta);
                if (meta != null)
                    AppLogger.Info($"LoadAllFlows: {flowName} 找到 meta，TriggerType={meta.TriggerType}", "ProductManager");
                else
                    AppLogger.Info($"LoadAllFlows: {flowName} 未找到 meta，使用默认值", "ProductManager");
                // Each flow loads independently; one that returns null is left out while the rest
                // continue.
                var tab = LoadFlow(productName, flowName, meta, registry);
                if (tab != null)
                {
                    AppLogger.Info($"LoadAllFlows: {flowName} 加载完成，TriggerType={tab.TriggerType}", "ProductManager");
                    result.Add(tab);
                }
            }
            return result;
        }

        public string GetGlobalVarsPath(string productName) =>
            Path.Combine(ProductsPath, productName, "global_vars.json");

        /// <summary>保存当前编辑产品的全局变量到产品目录(流程编辑界面使用)。</summary>
        public bool SaveGlobalVarsForOwner()
        {
            // Falls back to the edited product when no variables have been loaded or saved yet.
            var owner = !string.IsNullOrEmpty(GlobalVarsOwnerProduct) ? GlobalVarsOwnerProduct : CurrentProductName;
            return SaveGlobalVarsFor(owner);
        }

        /// <summary>显式保存某个产品的 global_vars.json。运行切换时使用旧产品名，避免写错目录。</summary>
        public bool SaveGlobalVarsFor(string productName)
        {
            if (string.IsNullOrEmpty(productName)) return false;
            try
            {
                BelreTo.Communication.GlobalVariableManager.Instance.SaveSnapshot(GetGlobalVarsPath(productName));
                // Ownership moves to the product just written, and only when the snapshot save did
                // not throw.
                GlobalVarsOwnerProduct = productName;
                return true;
            }
            catch { return false; }
        }

        /// <summary>加载指定产品的全局变量到单例管理器。</summary>
        public bool LoadProductGlobalVars(string productName)
        {
            if (string.IsNullOrEmpty(productName)) return false;
            try
            {
                // Ownership is claimed before loading, so it changes even when LoadSnapshot
                // returns false or throws.
                GlobalVarsOwnerProduct = productName;
                return BelreTo.Communication.GlobalVariableManager.Instance.LoadSnapshot(GetGlobalVarsPath(productName));
            }
            catch { return false; }
        }

        /// <summary>
        /// 释放一组 FlowTabItem 占用的资源：
        ///   1. 跳过 FlowEngine.Execution.FlowRunner.RunTabs 里仍在运行的 tab 本身；
        ///   2. 其余 tab 的每个 FlowNode：释放 PluginModel、清空执行历史/结果项，
        ///      整批清 ResultRegistry 中该流程的条目；
        ///   3. 强制 GC + 等终结器。
        /// </summary>
        internal static void DisposeFlowTabs(IEnumerable<FlowTabItem> tabs)
        {
            if (tabs == null) return;
            // Tabs currently used by the runner are left intact, so running flows keep their nodes
            // and results.
            var running = BelreTo.FlowEngine.Execution.FlowRunner.Instance.RunTabs;
            foreach (var tab in tabs)
            {
                if (tab == null) continue;
                if (running != null && running.Contains(tab)) continue; // 运行中的流程不在编辑侧释放
                if (tab.Graph != null)
                {
                    foreach (var node in tab.Graph.Nodes)
                    {
                        try { node.PluginModel?.Dispose(); } catch { }
                        try { node.ResultItems?.Clear(); node.ExecutionHistory?.Clear(); } catch { }
                    }
                    // Results are cleared by graph id in the graph's own registry; a graph with an
                    // empty id skips this.
                    if (!string.IsNullOrEmpty(tab.Graph.GraphId)) tab.Graph.Registry?.ClearFlow(tab.Graph.GraphId);
                    // Nodes and connections are emptied after disposal, so the tab keeps no
                    // references to the disposed plugin objects.
                    tab.Graph.Nodes.Clear();
                    tab.Graph.Connections.Clear();
                }
                if (tab.EditorVm != null)
                {
                    try { tab.EditorVm.SelectedNode = null; } catch { }
                }
            }
            // Forced blocking full collection, then a wait for finalizers, then another collection
            // to reclaim objects those finalizers released.
            GC.Collect(2, GCCollectionMode.Forced, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Forced, true);
        }

        /// <summary>切换当前编辑产品(流程元数据驻留 FlowTabs,无额外参数)。</summary>
        public void SwitchProduct(string productName, FlowEditorShellViewModel shellVm)
        {
            // Without a shell nothing happens. Only the old product's flow metadata and global
            // variables are written here; graphs are not exported to .aas files.
            if (shellVm == null) return;

            // 1) 保存全局变量到当前产品（跟随编辑产品）
            SaveGlobalVarsForOwner();
            // 2) 保存当前产品（流程元数据随 FlowTabs 驻留,经 SaveFlowMetaMap 持久化）
            SaveFlowMetaMap(CurrentProductName, shellVm.FlowTabs);
            // 2.5) 释放切换前产品的插件/图像资源（运行流程的 tab 保留，不清）
            DisposeFlowTabs(shellVm.FlowTabs);
            // Clears every flow in the Debug registry, not only those of the tabs just disposed.
            BelreTo.FlowEditor.Execution.ResultRegistry.Debug.ClearAllFlows();
            // 3) 关闭已有页签,为新产品清空
            shellVm.FlowTabs.Clear();
            // 4) 切换产品名
            CurrentProductName = productName;
            // The shell is recorded as the active editor for the new product.
            ActiveEditorShell = shellVm;
            // 5) 加载新产品页签(带 TriggerType 等元数据;流程为空时保持空集合)
            if (!string.IsNullOrEmpty(productName))
            {
                // Old tabs are released and removed before loading, so FlowTabs never mixes tabs
                // of two products.
                var editorTabs = LoadEditorTabs(productName);
                foreach (var tab in editorTabs)
                {
                    shellVm.FlowTabs.Add(tab);
                }
            }
            // 走到这里说明该产品确实没有任何流程——新建默认页签。
            if (shellVm.FlowTabs.Count == 0)
            {
                // The default tab exists only in memory until a save writes it as a file.
                var defaultTab = new FlowTabItem("流程1");
                shellVm.FlowTabs.Add(defaultTab);
            }
            // The first tab becomes active, and one always exists. Variables load after the old
            // ones were saved; for an empty name LoadProductGlobalVars returns false and ownership
            // stays unchanged.
            shellVm.ActiveTab = shellVm.FlowTabs.FirstOrDefault();
            // 5.5) 加载该产品的全局变量
            LoadProductGlobalVars(productName);
            // 6) 刷新画面监控可用性
            shellVm.ApplyMonitorAvailability();
            // 7) 切换产品后再次回收
            GC.Collect(2, GCCollectionMode.Forced, true);
            // Completes the forced two-pass collection after the new product's tabs are in place.
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Forced, true);
        }

        /// <summary>
        /// 异步切换当前编辑产品。
        /// 流程加载（GetFlowFiles、LoadFlowMetaMap、FlowFileStore.Load）放 Task.Run，
        /// 最终集合赋值回主线程。
        /// </summary>
        public async System.Threading.Tasks.Task SwitchProductAsync(string productName, FlowEditorShellViewModel shellVm)
        {
            // Same steps as SwitchProduct, but reading flow files and graphs runs on a thread-pool
            // thread; saving, disposal and collection changes stay on the calling thread.
            if (shellVm == null) return;

            // 1) 保存全局变量到当前产品（跟随编辑产品）
            SaveGlobalVarsForOwner();
            // 2) 保存当前产品（stays on UI thread — writes, not loads）
            SaveFlowMetaMap(CurrentProductName, shellVm.FlowTabs);
            // 2.5) 释放切换前产品的插件/图像资源 + 整批清切换前旧流程条目
            DisposeFlowTabs(shellVm.FlowTabs);
            BelreTo.FlowEditor.Execution.ResultRegistry.Debug.ClearAllFlows();
            shellVm.FlowTabs.Clear();

            // 3) 异步加载新产品的所有 .aas 文件
            List<FlowTabItem> flows = null;
            // While awaiting, CurrentProductName still names the old product and FlowTabs is
            // empty; an empty name skips loading and leaves flows null.
            await System.Threading.Tasks.Task.Run(() =>
            {
                if (!string.IsNullOrEmpty(productName))
                    flows = LoadEditorTabs(productName);
            });

            // 4) 主线程赋值
            shellVm.FlowTabs.Clear();
            // FlowTabs was cleared again just before, dropping any tab added during the await;
            // only then is the new name set.
            CurrentProductName = productName;
            ActiveEditorShell = shellVm;

            // flows is null only for an empty product name, in which case the default tab below is
            // added.
            if (flows != null)
            {
                foreach (var f in flows) shellVm.FlowTabs.Add(f);
            }

            // 5) 新产品无流程时建默认页签
            if (shellVm.FlowTabs.Count == 0)
                shellVm.FlowTabs.Add(new FlowTabItem("流程1"));
            // The first tab becomes active; the collection is never empty at this point.
            shellVm.ActiveTab = shellVm.FlowTabs.FirstOrDefault();

            // 5.5) 加载该产品的全局变量
            LoadProductGlobalVars(productName);

            // 6) 刷新画面监控可用性
            shellVm.ApplyMonitorAvailability();

            // Forced two-pass collection after the switch, as in SwitchProduct.
            GC.Collect(2, GCCollectionMode.Forced, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Forced, true);
        }

        /// <summary>加载产品到运行模式</summary>
        public void LoadProductToRun(string productName)
        {
            // Another product's variables still in memory are saved to that owner first; when the
            // owner already is this product nothing is saved, and the load below replaces
            // in-memory values with those on disk.
            if (!string.IsNullOrEmpty(GlobalVarsOwnerProduct) && GlobalVarsOwnerProduct != productName)
                SaveGlobalVarsForOwner();
            RunProductName = productName;
            LoadProductGlobalVars(productName);
        }

        /// <summary>
        /// 按设备产品序号切换运行产品，并通知 FlowRunner 加载该产品。
        /// </summary>
        public bool SwitchProductBySequence(int sequence)
        {
            // Uses the sequence lookup, so duplicate sequences resolve to the smallest name.
            var target = GetProductBySequence(sequence);
            if (target == null) return false;
            // Only the run product name changes and the runner loads it; global variables and
            // their owner are left as they are.
            RunProductName = target.Name;
            BelreTo.FlowEngine.Execution.FlowRunner.Instance.LoadRunProduct(target.Name);
            return true;
        }

        /// <summary>安全的产品名（去除文件系统非法字符）</summary>
        private static string SanitizeName(string name) => PathHelper.SanitizeFileName(name);
    }
}
