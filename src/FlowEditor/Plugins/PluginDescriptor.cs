using Prism.Mvvm;
using System;
using BelreTo.FlowEditor.Models;

namespace BelreTo.FlowEditor.Plugins
{
    /// <summary>
    /// Declares one result key. A null ValueType makes InitRun preset the key to null.
    /// </summary>
    public class OutputField
    {
        public string Key { get; }
        public Type ValueType { get; }
        public OutputField(string key, Type valueType = null)
        {
            // Key is used as a dictionary key in InitRun, so duplicate keys collapse to one entry.
            Key = key;
            ValueType = valueType;
        }
    }

    /// <summary>
    /// 插件描述信息 - 插件执行类型及其 PluginAttribute 特性
    /// </summary>
    public class PluginDescriptor
    {
        /// <summary>
        /// 插件执行类型
        /// </summary>
        public Type PluginType { get; set; }

        /// <summary>
        /// 插件特性
        /// </summary>
        public PluginAttribute Attribute { get; set; }

        /// <summary>
        /// 显示名
        /// </summary>
        public string DisplayName => Attribute?.DisplayName;

        /// <summary>
        /// 分类
        /// </summary>
        public PluginCategory Category => Attribute?.Category ?? PluginCategory.其他;

        /// <summary>
        /// 几何图形
        /// </summary>
        public string IconGeometry => Attribute?.IconGeometry;

        /// <summary>
        /// 是否有自定义视图
        /// </summary>
        public bool HasCustomView => Attribute?.ViewType != null;

        /// <summary>
        /// 节点图形特性
        /// </summary>
        public NodeCategory NodeShape => Attribute?.NodeShape ?? NodeCategory.Normal;

        /// <summary>
        /// 是否为外部流程插件节点
        /// </summary>
        public bool IsSubFlowNode => Attribute?.IsSubFlowNode ?? false;

        /// <summary>
        /// 视觉分类
        /// </summary>
        public VisionPlugin VisionCategory => Attribute?.VisionCategory ?? VisionPlugin.其他;
    }

    /// <summary>
    /// 插件信息类 - 用于复制/粘贴节点使用
    /// </summary>
    public class NodePluginInfo
    {
        /// <summary>
        /// 插件标识 - 对应插件类全名, 用于实例化
        /// </summary>
        public string PluginId { get; set; }

        /// <summary>
        /// 节点显示名称
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 节点类型
        /// </summary>
        public NodeCategory Category { get; set; }

        /// <summary>
        /// SVG 路径数据 - 空则使用 Material 图标
        /// </summary>
        public string IconGeometry { get; set; }

        /// <summary>
        /// 节点功能描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 节点分组 - 用于工具箱分类展示
        /// </summary>
        public PluginCategory Group { get; set; }

        /// <summary>
        /// 当前插件的外部流程插件节点的流程路径id, 如果不是外部节点，则为空
        /// </summary>
        public string FlowPluginId { get; set; }

        /// <summary>
        /// 是否为子流程节点
        /// </summary>
        public bool IsSubFlowNode { get; set; }

        /// <summary>
        /// 视觉算法类型
        /// </summary>
        public VisionPlugin VisionCategory { get; set; }
    }

    /// <summary>
    /// Inherited is true, so subclasses of an attributed plugin carry the same attribute unless
    /// they declare their own. Only one attribute is allowed per class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class PluginAttribute : Attribute
    {
        /// <summary>
        /// 图标几何字符串(默认使用通用图标)
        /// </summary>
        public PluginAttribute(string displayName, PluginCategory category, Type modelType, string iconGeometry = "M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z")
        {
            // Leaves ViewType null, so PluginDescriptor.HasCustomView is false for plugins using
            // this constructor.
            DisplayName = displayName;
            Category = category;
            ModelType = modelType;
            IconGeometry = iconGeometry;
            ViewType = null;
        }

        /// <summary>
        /// 带自定义属性视图
        /// </summary>
        public PluginAttribute(string displayName, PluginCategory category, Type modelType, Type viewType, string iconGeometry = "M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z")
        {
            // When iconGeometry is omitted, both constructors use the same default geometry.
            DisplayName = displayName;
            Category = category;
            ModelType = modelType;
            ViewType = viewType;
            IconGeometry = iconGeometry;
        }

        /// <summary>
        /// The get-only properties are set only through the constructor arguments.
        /// </summary>
        public string DisplayName { get; }

        public PluginCategory Category { get; }

        public Type ModelType { get; }

        public Type ViewType { get; }

        public string IconGeometry { get; }

        /// <summary>
        /// Settable properties can be given as named arguments on the attribute. When absent, they
        /// keep these defaults.
        /// </summary>
        public NodeCategory NodeShape { get; set; } = NodeCategory.Normal;

        /// <summary>
        /// 节点描述
        /// </summary>
        public string Description { get; set; } = "";

        /// <summary>
        /// 是否为子流程插件节点(用于调用已保存的流程文件)
        /// </summary>
        public bool IsSubFlowNode { get; set; } = false;

        /// <summary>
        /// 视觉算法类型
        /// </summary>
        public VisionPlugin VisionCategory { get; set; } = VisionPlugin.其他;
    }
}
