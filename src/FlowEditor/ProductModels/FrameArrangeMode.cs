namespace BelreTo.FlowEditor.ProductModels
{
    /// <summary>
    /// 界面图片折行布局模式
    /// </summary>
    public enum FrameArrangeMode
    {
        /// <summary>
        /// 水平优先
        /// </summary>
        水平优先 = 1,
        /// <summary>
        /// 垂直优先
        /// </summary>
        垂直优先 = 2
    }
}
