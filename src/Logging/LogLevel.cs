namespace BelreTo.Logging
{
    /// <summary>日志类别</summary>
    public enum LogLevel
    {
        Info,
        Warning,
        Error,
    }

    /// <summary>插件日志详细程度：消息级别不高于该值时才写入/显示。</summary>
    public enum LogVerbosity
    {
        /// <summary>
        /// Compared with a message's int level. 关闭 still lets level-0 messages through.
        /// </summary>
        关闭 = 0,
        简要 = 1,
        常规 = 2,
        详细 = 3,
    }
}
