/*
 * Defines the serializable enumerations that flow models share: node kinds, node run results, port
 * data types, port direction and side, and how a flow is triggered. Every member has an explicit
 * number. Many members also carry a Description attribute that holds their Chinese label.
 */
using System;
using System.ComponentModel;

namespace BelreTo.FlowEditor.Models
{
    /// <summary>
    /// 节点类别
    /// </summary>
    [Serializable]
    public enum NodeCategory
    {
        [Description("普通")]
        Normal = 0,
        [Description("判断")]
        Decision = 1,
        [Description("工具块")]
        ToolBlock = 2,
        [Description("循环")]
        ForLoop = 3,
        [Description("组合")]
        Group = 4,
        [Description("结束")]
        End = 5,
        [Description("异常分支")]
        ExceptionBranch = 6,
    }

    /// <summary>
    /// 节点运行状态
    /// </summary>
    [Serializable]
    public enum NodeRunStatus
    {
        [Description("未运行")]
        NotStarted = 0,
        [Description("运行中")]
        Running = 1,
        [Description("成功")]
        Success = 2,
        [Description("失败")]
        Failed = 3,
        [Description("跳过")]
        Skipped = 4,
        /// <summary>
        /// Warning comes after Skipped with the value 5. The enum is serializable and its values
        /// are fixed, so renumbering existing members would change what stored numbers mean.
        /// </summary>
        [Description("警告:可跳过的返回类型")]
        Warning = 5,
    }

    /// <summary>
    /// 端口数据类型
    /// </summary>
    [Serializable]
    public enum PortDataType
    {
        Any = 0,
        Bool = 1,
        Int = 2,
        Double = 3,
        String = 4,
        Image = 5,
        Object = 6,
    }

    /// <summary>
    /// 端口方向
    /// </summary>
    [Serializable]
    public enum PortDirection
    {
        Input = 0,
        Output = 1,
    }

    /// <summary>
    /// 端口所在边
    /// </summary>
    [Serializable]
    public enum PortSide
    {
        Left = 0,
        Right = 1,
        Top = 2,
        Bottom = 3,
    }

    /// <summary>
    /// 流程触发类型
    /// </summary>
    [Serializable]
    public enum TriggerType
    {
        /// <summary>
        /// FlowRunner's single and loop runs only pick tabs with MainFlow. EventTrigger flows are
        /// never started by those runs.
        /// </summary>
        [Description("主流程触发")]
        MainFlow = 0,
        [Description("事件触发")]
        EventTrigger = 1,
    }
}
