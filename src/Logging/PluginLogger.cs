using System;

namespace BelreTo.Logging
{
    /// <summary>
    /// 插件日志：按插件自身的写入级别写入 AppLogger，按显示级别广播给主程序的日志面板。
    /// </summary>
    public class PluginLogger
    {
        public static PluginLogger Current { get; } = new PluginLogger();

        /// <summary>新建插件模型的默认写入级别</summary>
        public LogVerbosity DefaultStoreVerbosity { get; set; } = LogVerbosity.常规;

        /// <summary>新建插件模型的默认显示级别</summary>
        public LogVerbosity DefaultDisplayVerbosity { get; set; } = LogVerbosity.常规;

        /// <summary>显示级别以内的插件消息（主程序日志面板订阅）</summary>
        public static event Action<LogLevel, string> MessageDisplayed;

        /// <summary>
        /// Storing and display are gated separately. For example, a level 2 message with store 详细
        /// and display 简要 is written to AppLogger but not broadcast.
        /// </summary>
        public static void Log(string flowName, string nodeName, LogVerbosity storeVerbosity, LogVerbosity displayVerbosity,
            int level, string message, LogLevel category)
        {
            var text = $"[{flowName}/{nodeName}] {message}";
            if (level <= (int)storeVerbosity)
            {
                switch (category)
                {
                    case LogLevel.Error: AppLogger.Error(text, null, "插件"); break;
                    case LogLevel.Warning: AppLogger.Warning(text, "插件"); break;
                    default: AppLogger.Info(text, "插件"); break;
                }
            }
            if (level <= (int)displayVerbosity)
                MessageDisplayed?.Invoke(category, text);
        }
    }
}
