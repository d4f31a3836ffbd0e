using System;
using System.Collections.Generic;
using System.Linq;
using BelreTo.Communication.Interfaces;

namespace BelreTo.Communication
{
    /// <summary>主程序交来的通讯设备，按 Id 或名称查找。</summary>
    public class CommunicationManager
    {
        private readonly List<ICommunication> _devices = new List<ICommunication>();

        public void Add(ICommunication device) => _devices.Add(device);

        public ICommunication Get(Guid id) => _devices.FirstOrDefault(d => d.Id == id);

        public ICommunication GetByName(string name) => _devices.FirstOrDefault(d => d.Name == name);
    }
}
