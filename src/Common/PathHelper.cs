using System;
using System.IO;
using System.Linq;

namespace BelreTo
{
    /// <summary>程序目录下的各数据文件夹，以及文件名清理。</summary>
    public static class PathHelper
    {
        /// <summary>产品目录：程序旁的 Products。</summary>
        public static string ProductsDir => Path.Combine(AppContext.BaseDirectory, "Products");

        /// <summary>日志目录：程序旁的 Logs。</summary>
        public static string LogsDir => Path.Combine(AppContext.BaseDirectory, "Logs");

        /// <summary>配置目录：程序旁的 Config（全局事件配置在此）。</summary>
        public static string ConfigDir => Path.Combine(AppContext.BaseDirectory, "Config");

        /// <summary>文件名中的非法字符替换为 '_'，并去掉首尾空白。</summary>
        public static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string((name ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        }
    }
}
