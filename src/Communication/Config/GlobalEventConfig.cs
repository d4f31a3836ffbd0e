using System;
using System.Collections.Generic;

namespace BelreTo.Communication.Config
{
    /// <summary>全局事件配置（Config/global_events.json）。</summary>
    public class GlobalEventConfig
    {
        public List<HeartbeatConfig> Heartbeats { get; set; } = new List<HeartbeatConfig>();
    }

    /// <summary>心跳：某设备收到数据即触发一次运行，IntervalMs 内只触发一次。</summary>
    public class HeartbeatConfig
    {
        public bool Enabled { get; set; }
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public int IntervalMs { get; set; }
    }
}
