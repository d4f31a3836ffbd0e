/*
 * Maps each first-level operator panel category to the name of the MahApps Material icon shown for
 * it.
 */
using BelreTo.FlowEditor.Plugins;

namespace BelreTo.FlowEditor
{
    /// <summary>算子面板一级分类图标映射（MahApps Material 图标名）。</summary>
    internal static class VisionCategoryIconMap
    {
        public static string GetIcon(VisionPlugin category)
        {
            switch (category)
            {
                case VisionPlugin.图像处理: return "ImageFilterVintage";
                case VisionPlugin.检测识别: return "FeatureSearchOutline";
                case VisionPlugin.几何测量: return "Ruler";
                case VisionPlugin.坐标标定: return "AxisArrow";
                case VisionPlugin.深度学习: return "Brain";
                case VisionPlugin.三维视觉: return "CubeOutline";
                // Any other category value gets this icon.
                default: return "HexagonOutline"; // 其他
            }
        }
    }
}
