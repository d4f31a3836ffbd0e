using System;

namespace BelreTo.FlowEditor.Models
{
    /// <summary>
    /// 节点间连线：从源节点指向目标节点。
    /// </summary>
    [Serializable]
    public class FlowConnection
    {
        public string SourceNodeId { get; set; }
        public string TargetNodeId { get; set; }
    }
}
