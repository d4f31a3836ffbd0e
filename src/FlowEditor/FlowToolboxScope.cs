namespace BelreTo.FlowEditor
{
    /// <summary>
    /// 流程编辑器左侧工具箱的作用域。
    /// 主流程画板和视觉画板共用同一个编辑器，按作用域过滤工具箱中的插件。
    /// </summary>
    public enum FlowToolboxScope
    {
        /// <summary>主流程画布：只放主流程通用能力插件。</summary>
        Main = 0,

        /// <summary>视觉流程。</summary>
        Vision = 1,

        /// <summary>Vpp 视觉流程。</summary>
        VisionVpp = 2,

        /// <summary>Vm 视觉流程。</summary>
        VisionVm = 3,
    }
}
