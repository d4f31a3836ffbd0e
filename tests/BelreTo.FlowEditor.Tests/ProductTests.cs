/*
 * Exercises ProductManager against product folders on disk: creating, sequencing, renaming and
 * deleting products, migrating legacy home-frame settings, saving flows with their meta, trigger
 * type, loop count and global variables, loading them back onto fresh node ids, switching the
 * current product in a shell, and reading flow files written under another type name. Products are
 * made with Flows.NewProduct and deleted at the end of the test that made them, since
 * ProductManager.Instance and GlobalVariableManager.Instance are shared singletons. TwoNodeTab and
 * UnsavedPlugin supply flows, and OldNames writes ValueModel under a different type name.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelreTo.Communication;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEngine.Execution;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelreTo.FlowEditor.Tests
{
    public class ProductTests
    {
        private static ProductManager PM => ProductManager.Instance;

        /// <summary>带两个相连节点（B 的输入引用 A 的 值）的流程页签。</summary>
        internal static FlowTabItem TwoNodeTab(string name)
        {
            var tab = new FlowTabItem(name);
            var a = Flows.Node("A");
            var b = Flows.Node("B", setup: m => m.Input.Formula = "&{A.值}");
            tab.Graph.Nodes.Add(a);
            tab.Graph.Nodes.Add(b);
            tab.Graph.Link(a, b);
            return tab;
        }

        [Fact]
        public void Products_are_created_sequenced_renamed_and_deleted()
        {
            var b = Flows.NewProduct();
            // Flows.NewProduct has already created b, so creating it again returns false.
            Assert.False(PM.CreateProduct(b));
            var a = "T" + System.Guid.NewGuid().ToString("N").Substring(0, 7) + "/x";
            // Worked: a name like T1a2b3c4/x is created with sequence 5 and stored as T1a2b3c4_x,
            // the slash replaced by an underscore, so the test switches to that form.
            Assert.True(PM.CreateProduct(a, 5));
            a = a.Replace('/', '_');
            Assert.True(Directory.Exists(PM.GetProductPath(a)));

            // Two products may share sequence 5; GetProductBySequence then returns one of them.
            Assert.True(PM.SetProductSequence(b, 5));
            var mine = PM.GetProductMetaList().Where(m => m.Name == a || m.Name == b).Select(m => m.Name).ToList();
            // The meta list comes back ordered by name.
            Assert.Equal(new[] { a, b }.OrderBy(n => n), mine);
            Assert.Contains(PM.GetProductBySequence(5).Name, new[] { a, b });
            Assert.True(PM.SetProductSequence(a, 987654));
            Assert.Equal(a, PM.GetProductBySequence(987654).Name);

            // Making a both the current and the running product lets the rename below show that
            // both names follow it.
            PM.SwitchProduct(a, new FlowEditorShellViewModel());
            PM.LoadProductToRun(a);
            // Renaming onto an existing product name fails.
            Assert.False(PM.RenameProduct(a, b));
            var renamed = a + "r";
            Assert.True(PM.RenameProduct(a, renamed));
            Assert.Equal(renamed, PM.CurrentProductName);
            Assert.Equal(renamed, PM.RunProductName);
            // The rename keeps the sequence and removes the old folder, and SaveGlobalVarsForOwner
            // now writes to the renamed product's file.
            Assert.Equal(987654, PM.LoadProductMeta(renamed).Sequence);
            Assert.True(PM.SaveGlobalVarsForOwner());
            Assert.True(File.Exists(PM.GetGlobalVarsPath(renamed)));
            Assert.False(Directory.Exists(PM.GetProductPath(a)));

            Assert.True(PM.DeleteProduct(renamed));
            Assert.True(PM.DeleteProduct(b));
            // Deleting the current product clears CurrentProductName to empty, after which
            // SaveGlobalVarsForOwner has no owner and returns false.
            Assert.Equal("", PM.CurrentProductName);
            Assert.False(PM.SaveGlobalVarsForOwner());
            Assert.DoesNotContain(renamed, PM.GetProductList());
            Assert.DoesNotContain(b, PM.GetProductList());
        }

        [Fact]
        public void Legacy_home_frames_migrate_on_load_and_are_blanked_on_save()
        {
            var p = Flows.NewProduct();
            // Only the legacy fields are present: a frame count, names separated by a full-width
            // and an ASCII semicolon, and dot flags.
            File.WriteAllText(PM.GetProductMetaPath(p),
                "{\"Sequence\":3,\"HomeFrameCount\":3,\"HomeFrameNames\":\"上相机； ;\",\"HomeFrameShowDot\":\"true;false\"}");

            // Migration yields HomeFrameCount frames: the blank and missing names become 画面2 and
            // 画面3 by 1-based position, and the flag past the two given defaults to false.
            var meta = PM.GetHomeFrameConfig(p);
            Assert.Equal(new[] { "上相机", "画面2", "画面3" }, meta.HomeFrames.Select(f => f.Name));
            Assert.Equal(new[] { true, false, false }, meta.HomeFrames.Select(f => f.ShowDot));

            meta.HomeFrames.RemoveAt(2);
            // Saving writes the HomeFrames array and blanks the legacy fields, HomeFrameCount to 0
            // and HomeFrameNames to empty, while Sequence is kept.
            Assert.True(PM.SaveHomeFrameConfig(meta));
            var json = JObject.Parse(File.ReadAllText(PM.GetProductMetaPath(p)));
            Assert.Equal(2, ((JArray)json["HomeFrames"]).Count);
            Assert.Equal(0, (int)json["HomeFrameCount"]);
            Assert.Equal("", (string)json["HomeFrameNames"]);
            Assert.Equal(3, PM.GetHomeFrameConfig(p).Sequence);
            PM.DeleteProduct(p);
        }

        [Fact]
        public void SaveFlow_and_SaveAllFlows_write_flows_meta_and_globals_and_move_the_stamp()
        {
            var p = Flows.NewProduct();
            // The flow stamp changes whenever a product's flows are saved, so it is compared
            // before and after each save.
            var stamp0 = PM.GetProductFlowStamp(p);
            var first = TwoNodeTab("检测");
            first.TriggerType = TriggerType.EventTrigger;
            // SaveFlow writes the flow as its name plus .aas in the product folder and records the
            // trigger type in the product's flow meta map.
            Assert.True(PM.SaveFlow(p, first));
            Assert.True(File.Exists(Path.Combine(PM.GetProductPath(p), "检测.aas")));
            Assert.Equal(TriggerType.EventTrigger, (TriggerType)PM.LoadFlowMetaMap(p)["检测"].TriggerType);
            var stamp1 = PM.GetProductFlowStamp(p);
            Assert.NotEqual(stamp0, stamp1);

            // Saving product meta alone leaves the stamp unchanged.
            PM.SaveProductMeta(new ProductModels.ProductMeta { Name = p, Description = "改" });
            Assert.Equal(stamp1, PM.GetProductFlowStamp(p));

            // After p's variables are loaded, 阈值 is added so the save below has a variable to
            // write to p's globals file.
            PM.LoadProductGlobalVars(p);
            GlobalVariableManager.Instance.Variables.Add(new GlobalVariable { Name = "阈值" });
            Assert.True(PM.SaveAllFlows(p, new[] { TwoNodeTab("定位"), TwoNodeTab("输出") }));
            // SaveAllFlows replaces the product's flows: 检测 is gone from both the file list and
            // the meta map, leaving 定位 and 输出.
            Assert.Equal(new[] { "定位", "输出" }, PM.GetFlowFiles(p));
            Assert.Equal(2, PM.LoadFlowMetaMap(p).Count);
            Assert.True(File.Exists(PM.GetGlobalVarsPath(p)));
            Assert.NotEqual(stamp1, PM.GetProductFlowStamp(p));

            var unsaved = TwoNodeTab("不可保存");
            // One node gets a plugin without [Serializable], so its flow cannot be written.
            unsaved.Graph.Nodes[0].PluginModel = new UnsavedPlugin();
            var other = Flows.NewProduct();
            PM.LoadProductGlobalVars(other);
            // With the variables now loaded from another product, the failing save returns false
            // and p's globals file still holds 阈值.
            Assert.False(PM.SaveAllFlows(p, new[] { TwoNodeTab("定位"), unsaved }));
            Assert.Contains("阈值", File.ReadAllText(PM.GetGlobalVarsPath(p)));
            PM.DeleteProduct(p);
            PM.DeleteProduct(other);
        }

        [Fact]
        public void LoadAllFlows_applies_meta_and_rewires_nodes_for_the_new_graph()
        {
            var p = Flows.NewProduct();
            var saved = TwoNodeTab("检测");
            // LoopCount is stored in the flow meta and reapplied on load.
            saved.LoopCount = 7;
            PM.SaveFlow(p, saved);
            var oldIds = saved.Graph.Nodes.Select(n => n.NodeId).ToList();

            // LoadAllFlows assigns the given registry to the graph and each node's plugin model,
            // gives nodes new ids, rewires the connection to them and copies node id, node name,
            // graph id and flow name into every model.
            var tab = Assert.Single(PM.LoadAllFlows(p, ResultRegistry.Main));
            Assert.Equal(7, tab.LoopCount);
            var graph = tab.Graph;
            Assert.Same(ResultRegistry.Main, graph.Registry);
            Assert.Equal(new[] { "A", "B" }, graph.Nodes.Select(n => n.NodeName));
            Assert.Empty(graph.Nodes.Select(n => n.NodeId).Intersect(oldIds));
            var conn = Assert.Single(graph.Connections);
            Assert.Equal(graph.Nodes[0].NodeId, conn.SourceNodeId);
            Assert.Equal(graph.Nodes[1].NodeId, conn.TargetNodeId);
            foreach (var node in graph.Nodes)
            {
                var model = node.PluginModel.GetModel;
                Assert.Equal((node.NodeId, node.NodeName, graph.GraphId, "检测"), (model.NodeId, model.NodeName, model.FlowId, model.FlowName));
                Assert.Same(ResultRegistry.Main, node.PluginModel.Registry);
            }
            // A freshly loaded tab is not dirty, and LoadFlow for a single flow uses
            // ResultRegistry.Debug instead.
            Assert.False(tab.EditorVm.IsDirty);
            Assert.Same(ResultRegistry.Debug, PM.LoadFlow(p, "检测").Graph.Registry);
            PM.DeleteProduct(p);
        }

        [Fact]
        public async Task SwitchProduct_saves_the_old_product_and_loads_the_new_one()
        {
            var p1 = Flows.NewProduct();
            var p2 = Flows.NewProduct();
            // Clearing the shared variables keeps those left by earlier tests out of p1's globals
            // file.
            GlobalVariableManager.Instance.Variables.Clear();
            PM.SaveAllFlows(p1, new[] { TwoNodeTab("检测"), TwoNodeTab("定位") });
            var shell = new FlowEditorShellViewModel();

            PM.SwitchProduct(p1, shell);
            Assert.Equal(p1, PM.CurrentProductName);
            // The flows load as 定位 then 检测, not in save order, and the first becomes active.
            Assert.Equal(new[] { "定位", "检测" }, shell.FlowTabs.Select(t => t.Name));
            Assert.Same(shell.FlowTabs[0], shell.ActiveTab);
            var old = shell.FlowTabs[0];
            old.TriggerType = TriggerType.EventTrigger;
            GlobalVariableManager.Instance.Variables.Add(new GlobalVariable { Name = "速度", Value = 3 });

            // Switching away saves p1's edited trigger type and variables before loading p2; the
            // old tab's graph is emptied, the shell holds one 流程1 tab since p2 has no flows, and
            // p2's empty variables replace the list.
            PM.SwitchProduct(p2, shell);
            Assert.Equal(TriggerType.EventTrigger, (TriggerType)PM.LoadFlowMetaMap(p1)["定位"].TriggerType);
            Assert.Contains("速度", File.ReadAllText(PM.GetGlobalVarsPath(p1)));
            Assert.Empty(old.Graph.Nodes);
            Assert.Equal("流程1", Assert.Single(shell.FlowTabs).Name);
            Assert.Empty(GlobalVariableManager.Instance.Variables);

            // The async switch back restores both tabs, the saved trigger type and the variable.
            await PM.SwitchProductAsync(p1, shell);
            Assert.Equal(2, shell.FlowTabs.Count);
            Assert.Equal(TriggerType.EventTrigger, shell.FlowTabs[0].TriggerType);
            Assert.Equal("速度", Assert.Single(GlobalVariableManager.Instance.Variables).Name);
            PM.DeleteProduct(p1);
            PM.DeleteProduct(p2);
        }

        [Fact]
        public void Global_variables_follow_their_product_into_both_registries()
        {
            ResultRegistry.Initialize();
            var p1 = Flows.NewProduct();
            var p2 = Flows.NewProduct();
            var vars = GlobalVariableManager.Instance.Variables;
            vars.Clear();
            vars.Add(new GlobalVariable { Name = "阈值", Value = 42, DataType = "Int32", Note = "面积" });
            Assert.True(PM.SaveGlobalVarsFor(p1));

            // Loading a product with no globals file returns false but still empties the list, and
            // Main then resolves the global formula to null.
            Assert.False(PM.LoadProductGlobalVars(p2));
            Assert.Empty(vars);
            Assert.Null(ResultRegistry.Main.ResolveFormula("f", "&{Gloab.阈值}"));

            Assert.True(PM.LoadProductGlobalVars(p1));
            Assert.Equal("阈值", Assert.Single(vars).Name);
            // After p1 is loaded both registries resolve Gloab formulas: the value comes back as
            // long 42 despite DataType Int32, and the .Note suffix reads the note.
            Assert.Equal(42L, ResultRegistry.Main.ResolveFormula("f", "&{Gloab.阈值}"));
            Assert.Equal("面积", ResultRegistry.Debug.ResolveFormula("f", "&{Gloab.阈值.Note}"));
            PM.DeleteProduct(p1);
            PM.DeleteProduct(p2);
        }

        [Fact]
        public void A_flow_saved_under_an_old_type_name_loads_through_MapLegacy()
        {
            var path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + ".aas");
            var graph = Flows.Graph(null, Flows.Node("A"));
            // OldNames writes ValueModel as Old.ValueModel in assembly OldPlugins; for other types
            // it returns nulls, which leaves BinaryFormatter using their own names.
            var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new OldNames() };
            using (var fs = File.Create(path)) bf.Serialize(fs, graph);

            // Before the mapping exists, Load cannot bind the old name and returns null rather
            // than throwing.
            Assert.Null(FlowFileStore.Load(path));
            FlowSerializationBinder.MapLegacy("Old.ValueModel", "OldPlugins", typeof(ValueModel));
            // With the mapping registered, the node's model loads as ValueModel and the graph
            // keeps its GraphId.
            var loaded = FlowFileStore.Load(path);
            Assert.Equal("A", loaded.Nodes[0].Model().NodeName);
            Assert.Equal(graph.GraphId, loaded.GraphId);
            File.Delete(path);
        }

        /// <summary>未标 [Serializable] 的插件，流程文件无法保存它。</summary>
        private class UnsavedPlugin : Plugins.BasePlugin<ValueModel>
        {
            /// <summary>
            /// PluginRun is never reached here; the plugin is only saved, never run.
            /// </summary>
            public override NodeRunStatus PluginRun(System.Threading.CancellationToken token, out System.Collections.Generic.Dictionary<string, object> results)
                => throw new System.NotSupportedException();
        }

        /// <summary>把 ValueModel 写成旧版本的类型名。</summary>
        private class OldNames : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Only used for writing, so no name is bound back to a type.
            /// </summary>
            public override System.Type BindToType(string assemblyName, string typeName) => null;

            public override void BindToName(System.Type serializedType, out string assemblyName, out string typeName)
            {
                bool old = serializedType == typeof(ValueModel);
                assemblyName = old ? "OldPlugins" : null;
                typeName = old ? "Old.ValueModel" : null;
            }
        }
    }
}
