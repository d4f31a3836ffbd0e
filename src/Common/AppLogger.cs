using System;
using System.IO;

namespace BelreTo
{
    /// <summary>程序日志：每条一行，追加到 Logs 目录下当天的 yyyy-MM-dd.log。</summary>
    public static class AppLogger
    {
        private static readonly object _lock = new object();

        public static void Info(string message, string source) => Write("Info", source, message, null);

        public static void Warning(string message, string source) => Write("Warning", source, message, null);

        public static void Error(string message, Exception ex, string source) => Write("Error", source, message, ex);

        private static void Write(string level, string source, string message, Exception ex)
        {
            try
            {
                var now = DateTime.Now;
                var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{source}] {message}";
                if (ex != null) line += " | " + ex;
                lock (_lock)
                {
                    Directory.CreateDirectory(PathHelper.LogsDir);
                    File.AppendAllText(Path.Combine(PathHelper.LogsDir, now.ToString("yyyy-MM-dd") + ".log"), line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
