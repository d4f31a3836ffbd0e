/*
 * Resolves type names while binary data is deserialized. An exact map from old type name plus old
 * assembly name to a current type is checked first. Otherwise, every loaded non-dynamic assembly
 * is scanned for the full type name, whatever assembly the data names, and the outcome is cached
 * per type name.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization;

namespace BelreTo.FlowEngine.Execution
{
    /// <summary>
    /// 二进制反序列化的类型绑定器。
    ///
    /// 优先按显式注册的“旧类型全名 + 旧程序集名”映射解析；
    /// 否则在当前 AppDomain 已加载的程序集中按类型全名查找，并缓存查找结果。
    /// </summary>
    public sealed class FlowSerializationBinder : SerializationBinder
    {
        /// <summary>全局唯一实例。</summary>
        public static FlowSerializationBinder Instance => _instance;
        private static readonly FlowSerializationBinder _instance = new FlowSerializationBinder();

        /// <summary>
        /// 显式注册"二进制里的旧全名"→"现存类型"的精确映射。
        /// 形参命名为 legacyTypeFullName 强调参数对象是历史二进制里的名字。
        /// </summary>
        public static void MapLegacy(string legacyTypeFullName, string legacyAssemblyName, Type newType)
        {
            if (string.IsNullOrEmpty(legacyTypeFullName) || newType == null) return;
            // The key is "type, assembly". For example, MapLegacy("Old.Node", "OldAsm", typeof(X))
            // stores "Old.Node, OldAsm". A blank type name or a null type is ignored.
            LegacyTypeMap[legacyTypeFullName + ", " + legacyAssemblyName] = newType;
        }

        /// <summary>
        /// 反序列化时按类型名与程序集名回调到这里。
        /// 优先精确映射，其次在已加载程序集中按类型全名扫描。
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // The lookup builds its key in the same "type, assembly" form, and the map ignores
            // case, so "old.node" in "oldasm" also finds X.
            if (LegacyTypeMap.TryGetValue(typeName + ", " + assemblyName, out var mapped))
                return mapped;

            // The cache is keyed by type name alone. A null result is cached too, so a name not
            // found on its first lookup stays unresolved on later calls, even if its assembly is
            // loaded afterwards.
            return _fallbackCache.GetOrAdd(typeName, tn =>
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        // Dynamic assemblies are skipped, and an exception from one assembly is
                        // ignored so the scan continues with the next.
                        if (asm.IsDynamic) continue;
                        var t = asm.GetType(tn, false);
                        if (t != null) return t;
                    }
                    catch { }
                }
                // 找不到时返回 null，交由默认绑定处理。
                return null;
            });
        }

        /// <summary>
        /// Public and case-insensitive. MapLegacy writes to it, and entries can also be added
        /// directly.
        /// </summary>
        public static readonly ConcurrentDictionary<string, Type> LegacyTypeMap =
            new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        private static readonly ConcurrentDictionary<string, Type> _fallbackCache =
            new ConcurrentDictionary<string, Type>(StringComparer.Ordinal);
    }
}
