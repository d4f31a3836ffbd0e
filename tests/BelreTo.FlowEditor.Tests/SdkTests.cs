/*
 * Tests the plugin SDK through ValuePlugin nodes built by Flows. One test checks that logging
 * honours the stored and the displayed verbosity, and that services come from the global registry
 * until an injected context takes over. The other checks that InitRun presets registry outputs and
 * that GetValue resolves formulas, falling back to a default value. The first test reads today's
 * log file under PathHelper.LogsDir, so it depends on log writes reaching disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;
using BelreTo.Global;
using BelreTo.Logging;
using Xunit;

namespace BelreTo.FlowEditor.Tests
{
    public class SdkTests
    {
        private class Context : IPluginContext
        {
            /// <summary>
            /// Casts a fixed string to any T, so it only works when T is string, which is how the
            /// test calls Get.
            /// </summary>
            public T GetService<T>() => (T)(object)"注入";
        }

        [Fact]
        public void Log_follows_the_store_and_display_verbosity_and_services_resolve()
        {
            var plugin = (ValuePlugin)Flows.Node("记录").PluginModel;
            // With display at 简要, only the level-1 message reaches MessageDisplayed, while the
            // file keeps levels 1 and 2 but not level 3, as the asserts below check.
            plugin.Model.DisplayVerbosity = LogVerbosity.简要;
            var shown = new List<string>();
            Action<LogLevel, string> onShown = (level, text) => shown.Add(text);
            PluginLogger.MessageDisplayed += onShown;
            // A fresh tag per run keeps lines written earlier to the same day's log from matching
            // these asserts.
            var tag = Guid.NewGuid().ToString("N");
            plugin.Log(1, "简要" + tag);
            plugin.Log(2, "常规" + tag, LogLevel.Warning);
            plugin.Log(3, "详细" + tag);
            // The event is static, so unsubscribing stops this handler from collecting messages
            // from later tests.
            PluginLogger.MessageDisplayed -= onShown;

            var log = File.ReadAllText(Path.Combine(PathHelper.LogsDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("简要" + tag, log);
            Assert.Contains("[/记录] 常规" + tag, log);
            Assert.DoesNotContain("详细" + tag, log);
            Assert.Equal(new[] { "[/记录] 简要" + tag }, shown);

            ServiceRegistry.Default.Register("全局");
            Assert.Equal("全局", plugin.Get<string>());
            // Once Context is set, Get returns the context's value instead of the registered "全局".
            plugin.Context = new Context();
            Assert.Equal("注入", plugin.Get<string>());
        }

        [Fact]
        public void InitRun_presets_outputs_and_GetValue_resolves_formulas()
        {
            var registry = new ResultRegistry();
            FlowNode a = Flows.Node("A"), b = Flows.Node("B", setup: m => m.InitFails = true);
            var graph = Flows.Graph(registry, a, b);
            var plugin = (ValuePlugin)a.PluginModel;

            // A successful InitRun writes defaults for every declared output plus the 状态, 结果, 耗时
            // and 模型 entries, but no Error key.
            Assert.True(plugin.InitRun());
            var preset = registry.GetResult(graph.GraphId, "A");
            // The defaults follow the declared types: 0 for int 值 and null for string 说明.
            Assert.Equal((0, null, NodeRunStatus.NotStarted, false, 0), (preset["值"], preset["说明"], preset["状态"], preset["结果"], preset["耗时"]));
            Assert.Same(plugin, preset["模型"]);
            Assert.False(preset.ContainsKey("Error"));
            // B was built with InitFails, so InitPlugin returns false and InitRun stores an Error
            // entry for B instead.
            Assert.False(b.PluginModel.InitRun());
            Assert.Equal("图插件初始化失败", registry.GetValue(graph.GraphId, "B", "Error"));

            registry.SetResult(graph.GraphId, "n", "源", new Dictionary<string, object> { ["数"] = "3", ["空"] = "" });
            var bound = new PropertyGridLib.Controls.FormulaBound<int> { Formula = "&{源.数}", Value = 9 };
            // "&{源.数}" reads "3" from node 源 and converts it to 3, overriding Value 9.
            Assert.Equal(3, plugin.GetValue(bound));
            bound.Formula = "&{源.空}";
            // An empty string, like a missing key below, falls back to the bound's own Value.
            Assert.Equal(9, plugin.GetValue(bound));
            bound.Formula = "&{源.无}";
            Assert.Equal(9, plugin.GetValue(bound));
            Assert.Equal("3", plugin.GetResolve(new PropertyGridLib.Controls.FormulaBound<object> { Formula = "&{源.数}" }));

            registry.SetResult(graph.GraphId, "n", "源", new Dictionary<string, object> { ["字"] = "abc" });
            plugin.Model.Input = new PropertyGridLib.Controls.FormulaBound<int> { Formula = "&{源.字}" };
            // "abc" cannot become an int, so Run fails, leaves 值 out of LastResults and puts the
            // bad text in Error.
            Assert.Equal(NodeRunStatus.Failed, plugin.Run(default));
            Assert.False(plugin.LastResults.ContainsKey("值"));
            Assert.Contains("abc", (string)plugin.LastResults["Error"]);
        }
    }
}
