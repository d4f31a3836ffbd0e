/*
 * Adds a Dictionary extension that removes a key and returns true only when dictionary and key are
 * non-null and the key was present.
 */
using System.Collections.Generic;

namespace BelreTo.FlowEngine
{
    public static class DictionaryExtensions
    {
        public static bool DeleteIfExistsKey<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary == null || key == null)
                return false;
 
            if (dictionary.ContainsKey(key))
            {
                return dictionary.Remove(key); // 返回true表示删除成功
            }

            return false; // 返回false表示key不存在
        }
    }
}
