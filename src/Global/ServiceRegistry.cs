using System;
using System.Collections.Generic;

namespace BelreTo.Global
{
    /// <summary>全局服务表：主程序注册服务，插件未注入上下文时从这里取。</summary>
    public class ServiceRegistry : IPluginContext
    {
        public static ServiceRegistry Default { get; } = new ServiceRegistry();

        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void Register<T>(T service)
        {
            // The key is the static type T, so a service registered as its class is not found when
            // asked for by an interface. Registering the same T again replaces the earlier
            // service.
            lock (_services) _services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            lock (_services) return _services.TryGetValue(typeof(T), out var s) ? (T)s : default;
        }
    }
}
