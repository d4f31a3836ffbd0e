// 替身：PropertyGridLib 属性表控件库的集合编辑特性（本机的 NuGet 源不提供），只含本库调用到的成员。
using System;

namespace PropertyGridLib.Attributes
{
    /// <summary>声明属性表中集合编辑器允许的操作。</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CollectionEditorAttribute : Attribute
    {
        public bool CanAdd { get; set; }
        public bool CanRemove { get; set; }
        public bool CanSort { get; set; }
    }
}
