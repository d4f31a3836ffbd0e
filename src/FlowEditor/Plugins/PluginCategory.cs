/*
 * Defines the labels that group plugins into sections in the toolbox, plus finer subgroups for
 * vision plugins. The numbers have gaps, and 其他 is 100 in both enums.
 */
namespace BelreTo.FlowEditor.Plugins
{
    /// <summary>
    /// 节点插件分组分类 — 插件作者可用的业务领域标签
    /// 用于工具箱面板分组显示
    /// </summary>
    public enum PluginCategory
    {
        视觉模块 = 0,
        硬件模块 = 1,
        通讯模块 = 2,
        Mes模块 = 3,
        逻辑判断 = 4,
        深度学习 = 5,
        文件操作 = 6,
        Vpp模块 = 7,
        Vm模块 = 8,
        Halocn模块 = 9,
        OpenCv模块 = 10,
        三维视觉 = 11,
        其他 = 100,
    }

    /// <summary>
    /// 视觉插件细分类型 — 用于分组展示。
    /// </summary>
    public enum VisionPlugin
    {
        图像处理 = 1,
        检测识别 = 2,
        几何测量 = 3,
        坐标标定 = 5,
        深度学习 = 6,
        三维视觉 = 7,
        其他 = 100,
    }
}
