// 替身：PropertyGridLib 属性表控件库的公式绑定部分（本机的 NuGet 源不提供），只含本库调用到的成员。
using System;
using System.Collections.Generic;

namespace PropertyGridLib.Controls
{
    /// <summary>属性表中的一项：当前值与属性声明类型。</summary>
    public class PropertyItem
    {
        public object Value { get; set; }
        public Type PropertyType { get; set; }
    }

    /// <summary>公式选择树中的一个节点；叶子带公式文本。</summary>
    public class FormulaTreeNode
    {
        public string Header { get; set; }
        public string Formula { get; set; }
        public List<FormulaTreeNode> Children { get; set; } = new List<FormulaTreeNode>();
    }

    /// <summary>为属性表的公式选择器提供可选数据树。</summary>
    public interface IFormulaTreeProvider
    {
        List<FormulaTreeNode> GetFormulaTree(PropertyItem propertyItem);
    }

    /// <summary>可绑定公式的属性值：有公式时取公式解析结果，否则取直接值。</summary>
    [Serializable]
    public class FormulaBound<T>
    {
        public string Formula { get; set; }
        public T Value { get; set; }
    }
}
