using System;
using System.Collections.ObjectModel;
using System.Linq;
using BelreTo.FlowEditor.Execution;

namespace BelreTo.FlowEditor.Models
{
    /// <summary>
    /// 流程图：节点与连线，整体保存为 .aas 文件。
    /// </summary>
    [Serializable]
    public class FlowGraph
    {
        public string GraphId { get; set; } = Guid.NewGuid().ToString();
        public string GraphName { get; set; }

        public ObservableCollection<FlowNode> Nodes { get; set; } = new ObservableCollection<FlowNode>();
        public ObservableCollection<FlowConnection> Connections { get; set; } = new ObservableCollection<FlowConnection>();

        /// <summary>流程结果写入的注册表（运行期挂载，不保存）。</summary>
        [field: NonSerialized]
        public ResultRegistry Registry { get; set; }

        public FlowNode GetNode(string nodeId) => Nodes.FirstOrDefault(n => n.NodeId == nodeId);
    }
}
