/*
 * Describes toolbox groups of node plugin entries and supplies an icon name per plugin category. A
 * ToolboxGroup pairs a name and category with an icon string and its list of NodePluginInfo items.
 * CategoryIconMap.GetIcon turns a category into such an icon string.
 */
using System;
using System.Collections.Generic;

namespace BelreTo.FlowEditor
{
    /// <summary>
    /// Plain data holder with no checks; Items starts as an empty list, so entries can be added
    /// without a null check unless a caller assigns null.
    /// </summary>
    public class ToolboxGroup
    {
        /// <summary>
        /// 组名
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// 分类标识
        /// </summary>
        public Plugins.PluginCategory Category { get; set; }

        /// <summary>
        /// 组图标 (MahApps.IconPacks 枚举名)
        /// </summary>
        public string GroupIcon { get; set; }

        /// <summary>
        /// 该组下的节点列表
        /// </summary>
        public List<Plugins.NodePluginInfo> Items { get; set; } = new List<Plugins.NodePluginInfo>();
    }
    internal static class CategoryIconMap
    {
        /// <summary>
        /// Maps each listed category to a fixed icon name by switch; no lookup table or state is
        /// involved.
        /// </summary>
        public static string GetIcon(Plugins.PluginCategory category)
        {
            switch (category)
            {
                case BelreTo.FlowEditor.Plugins.PluginCategory.视觉模块:
                    return "Camera";
                case BelreTo.FlowEditor.Plugins.PluginCategory.硬件模块:
                    return "Memory";
                case BelreTo.FlowEditor.Plugins.PluginCategory.通讯模块:
                    return "Wifi";
                case BelreTo.FlowEditor.Plugins.PluginCategory.Mes模块:
                    return "Table";
                case BelreTo.FlowEditor.Plugins.PluginCategory.逻辑判断:
                    return "CallSplit";
                case BelreTo.FlowEditor.Plugins.PluginCategory.深度学习:
                    return "Brain";
                case BelreTo.FlowEditor.Plugins.PluginCategory.文件操作:
                    return "FileDocumentOutline";
                case BelreTo.FlowEditor.Plugins.PluginCategory.Vpp模块:
                    return "ImageFilterCenterFocus";
                case BelreTo.FlowEditor.Plugins.PluginCategory.Vm模块:
                    return "CameraIris";
                case BelreTo.FlowEditor.Plugins.PluginCategory.Halocn模块:
                    return "HexagonOutline";
                case BelreTo.FlowEditor.Plugins.PluginCategory.OpenCv模块:
                    return "CodeBraces";
                case BelreTo.FlowEditor.Plugins.PluginCategory.三维视觉:
                    return "CubeOutline";

                // Any category without its own case, including values not named above, gets this
                // fallback, so the method never returns null.
                default:
                    return "CircleOutline";
            }
        }
    }

}
