using System;

namespace BelreTo.Communication.Interfaces
{
    /// <summary>通讯设备（TCP、串口、PLC 驱动由主程序提供）。</summary>
    public interface ICommunication
    {
        Guid Id { get; }
        string Name { get; }
        event Action<object, string> DataReceivedEvent;
    }
}
