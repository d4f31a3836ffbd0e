using System;
using System.IO;
using System.Windows;
using BelreTo.Communication;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEngine;
using BelreTo.FlowEngine.Execution;
using BelreTo.Logging;

namespace FlowEditorHost
{
    /// <summary>示例宿主：按主程序的顺序接起流程编辑器与运行引擎。</summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ResultRegistry.Initialize();
            PluginLoader.Instance.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Plugins"));
            PluginLogger.MessageDisplayed += (level, message) => RunStatistics.Instance.Log(message);

            // 主程序在此加入自己的通讯设备（TCP、串口、PLC），心跳按 Config/global_events.json 订阅它们。
            FlowRunner.Instance.Communication = new CommunicationManager();
            FlowRunner.Instance.StartHeartbeat();
        }
    }
}
