/*
 * Holds the identity and logging settings of one flow node's configuration, and subclasses add
 * plugin-specific properties. The identity setters are internal, so only code in this assembly
 * assigns them. Browsable(false) hides every member here from property browsers.
 */
using System;
using System.ComponentModel;
using BelreTo.Logging;

namespace BelreTo.FlowEditor.Plugins
{
    /// <summary>
    /// 插件配置模型 - 承载节点属性
    /// </summary>
    [Serializable]
    public abstract class BasePluginModel
    {
        /// <summary>
        /// 关联的工具名称
        /// </summary>
        [Browsable(false)]
        public string ToolName { get; internal set; }

        /// <summary>
        /// 节点ID
        /// </summary>
        [Browsable(false)]
        public string NodeId { get; internal set; }

        /// <summary>
        /// 插件类型ID
        /// </summary>
        [Browsable(false)]
        public string PluginId { get; internal set; }

        /// <summary>
        /// 所属流程名
        /// </summary>
        [Browsable(false)]
        public string FlowName { get; internal set; }

        /// <summary>
        /// 所属流程ID
        /// </summary>
        [Browsable(false)]
        public string FlowId { get; internal set; }

        /// <summary>
        /// 节点名称
        /// </summary>
        [Browsable(false)]
        public string NodeName { get; internal set; }

        /// <summary>
        /// 该插件自身的日志写入级别(初值取全局 PluginLogger.Current.DefaultStoreVerbosity)
        /// </summary>
        [Browsable(false)]
        public LogVerbosity StoreVerbosity
        {
            get => _storeVerbosity;
            set => _storeVerbosity = value;
        }

        /// <summary>
        /// 该插件自身的日志显示(广播)级别(初值取全局 PluginLogger.Current.DefaultDisplayVerbosity)
        /// </summary>
        [Browsable(false)]
        public LogVerbosity DisplayVerbosity
        {
            get => _displayVerbosity;
            set => _displayVerbosity = value;
        }

        /// <summary>
        /// These initializers read PluginLogger.Current each time a model is constructed. The enum
        /// values are copied, so a later change to the global defaults does not alter models that
        /// already exist.
        /// </summary>
        private LogVerbosity _storeVerbosity = PluginLogger.Current.DefaultStoreVerbosity;
        private LogVerbosity _displayVerbosity = PluginLogger.Current.DefaultDisplayVerbosity;
    }
}
