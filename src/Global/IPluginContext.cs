namespace BelreTo.Global
{
    /// <summary>插件执行上下文：按契约解析服务。</summary>
    public interface IPluginContext
    {
        /// <summary>
        /// Keyed by the exact type T. ServiceRegistry gives default when nothing is registered for
        /// T.
        /// </summary>
        T GetService<T>();
    }
}
