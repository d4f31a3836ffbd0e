using System;
using System.Collections.Generic;
using System.Threading;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.Models;

namespace BelreTo.FlowEditor.Plugins
{
    public interface IFlowNodePlugin : IDisposable
    {
        BasePluginModel GetModel { get; set; } // 节点插件模型

        ResultRegistry Registry { get; set; }

        /// <summary>
        /// 初始化插件(只会初始化一次)
        /// </summary>
        bool InitPlugin();

        /// <summary>
        /// The results are handed back through the out parameter, as well as the status.
        /// </summary>
        NodeRunStatus PluginRun(CancellationToken token, out Dictionary<string, object> results);

        /// <summary>
        /// 执行插件
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        NodeRunStatus Run(CancellationToken token);

        /// <summary>
        /// 插件执行前先执行此函数,如视觉插件的触发执行图片拷贝等等
        /// </summary>
        /// <returns></returns>
        bool InitRun();

        /// <summary>
        /// 节点执行花费的时间
        /// </summary>
        int CostTime { get; }

        /// <summary>
        /// 节点执行结果  UI绑定会改变颜色
        /// </summary>
        NodeRunStatus IsSuccess { get; set; }

        /// <summary>
        /// 节点是否启用模块=是否启用
        /// </summary>
        bool IsEnable { get; set; }

        /// <summary>
        /// 插件最后一次执行结果
        /// </summary>
        Dictionary<string, object> LastResults { get; }

        /// <summary>
        /// Declared outputs describe the keys a plugin may place in its results.
        /// </summary>
        List<OutputField> DeclareOutputs();

        /// <summary>
        /// 判断节点的分支目标
        /// </summary>
        List<string> BranchTargets { get; }

    }

    /// <summary>
    /// 插件运行状态反馈
    /// </summary>
    public interface IPluginRunFeedback
    {
        /// <summary>开始运行</summary>
        void BeginRun();
        /// <summary>结束运行</summary>
        void EndRun();
    }

    /// <summary>
    /// 插件视图保存修改
    /// </summary>
    public interface IPluginViewSave
    {
        void SaveChanges();
    }

    public interface IPluginViewTip
    {
        /// <summary>在插件面板显示瞬时提示</summary>
        void ShowTip(string message);
        /// <summary>显示悬停提示</summary>
        void ShowHoverHint(string message);
    }
}
