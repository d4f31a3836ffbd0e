/*
 * Wraps an arbitrary result value as a tree node for display, deriving its type name and display
 * text from the value on demand. Child nodes are built lazily on first access to SubItems. List
 * elements become indexed children, and other complex objects become one child per public instance
 * property, each wrapped again so the tree expands level by level.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace BelreTo.FlowEditor.Models
{
    /// <summary>
    /// 运行结果数据树节点
    /// </summary>
    [Serializable]
    public class ResultItem
    {
        /// <summary>节点名称 (属性名/数组索引)</summary>
        public string Key { get; set; }

        /// <summary>节点值</summary>
        public object Value { get; set; }

        /// <summary>实际 C# 类型名称</summary>
        private string _typeName;
        public string TypeName
        {
            // An explicitly set name wins; otherwise it is derived from the current value.
            get => _typeName ?? (Value == null ? "null" : DescribeType(Value.GetType()));
            set => _typeName = value;
        }
        internal static string DescribeType(Type t)
        {
            if (t.IsGenericType)
            {
                string args = string.Join(", ", t.GetGenericArguments().Select(a => a.Name));
                // Strips the arity suffix, so List`1 of Int32 becomes List<Int32>; nested generic
                // arguments keep their raw names, such as List`1.
                return t.Name.Split('`')[0] + "<" + args + ">";
            }
            return t.Name;
        }

        /// <summary>显示文本 — 集合显示元素数量, 简单类型显示 ToString</summary>
        public string DisplayValue
        {
            get
            {
                if (Value == null) return "";
                // Checked before IsComplex so lists, including arrays, show an element count such
                // as "3 项" rather than empty text.
                if (Value is System.Collections.IList coll && Value is not string) return $"{coll.Count} 项";
                if (IsComplex) return "";
                return Value?.ToString() ?? "";
            }
        }

        /// <summary>是否为复杂类型 (非基本类型/字符串)</summary>
        public bool IsComplex => Value != null && !IsSimpleType(Value.GetType());

        private static bool IsSimpleType(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }

        private ObservableCollection<ResultItem> _subItems;
        /// <summary>子节点集合 — 延迟构建</summary>
        public ObservableCollection<ResultItem> SubItems
        {
            get
            {
                // Built once and cached; later changes to Value do not rebuild the children.
                if (_subItems == null && IsComplex)
                {
                    _subItems = new ObservableCollection<ResultItem>();
                    if (Value is System.Collections.IList coll && Value is not string)
                    {
                        for (int i = 0; i < coll.Count; i++)
                            _subItems.Add(new ResultItem { Key = $"[{i}]", Value = coll[i] });
                    }
                    else
                    {
                        foreach (var prop in Value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                        {
                            // Properties whose getter throws, including indexers read without
                            // arguments, are skipped rather than failing the whole node.
                            try
                            {
                                var val = prop.GetValue(Value);
                                _subItems.Add(new ResultItem { Key = prop.Name, Value = val });
                            }
                            catch { }
                        }
                    }
                }
                // Simple values get a new empty collection on each read, which is not cached.
                return _subItems ?? new ObservableCollection<ResultItem>();
            }
        }
    }
}
