/*
 * Base for property-grid models of a flow node: each property reads or writes the wrapped FlowNode
 * directly, so edits in the grid change the node itself.
 */
using System.ComponentModel;
using BelreTo.FlowEditor.Models;

namespace BelreTo.FlowEditor.PropertyModels
{
    /// <summary>
    /// 节点属性展示模型基类 — NodeName 读写 Node.NodeName,
    /// 作为 PropertyGrid.SelectedObject 使节点名称可编辑。
    /// </summary>
    public abstract class NodePropertyModelBase
    {
        protected readonly FlowNode Node;

        protected NodePropertyModelBase(FlowNode node)
        {
            // Every property dereferences this node, so it must not be null.
            Node = node;
        }

        [Category("基本信息")]
        [DisplayName("节点名称")]
        [Description("节点的显示名称")]
        public string NodeName
        {
            get => Node.NodeName;
            set => Node.NodeName = value;
        }

        [Category("基本信息")]
        [DisplayName("节点类型")]
        [Description("节点的分类类型")]
        [ReadOnly(true)]
        public string NodeType => Node.Category.ToString();

        [Category("基本信息")]
        [DisplayName("插件标识")]
        [Description("关联的插件ID")]
        [ReadOnly(true)]
        public string PluginId => Node.PluginId ?? "(无)";

        [Category("基本信息")]
        [DisplayName("启用状态")]
        [Description("是否启用此节点")]
        public bool IsEnabled
        {
            get => Node.IsEnabled;
            set => Node.IsEnabled = value;
        }
    }
}
