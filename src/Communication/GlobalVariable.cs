namespace BelreTo.Communication
{
    /// <summary>产品级全局变量，流程中以 &amp;{Gloab.名称} 引用。</summary>
    public class GlobalVariable
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public string DataType { get; set; }
        public string Note { get; set; }
    }
}
