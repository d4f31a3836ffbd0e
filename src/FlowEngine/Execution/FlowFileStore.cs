/*
 * Writes a FlowGraph to a file with BinaryFormatter and reads one back. Neither method throws on
 * file or serialization errors: each logs through AppLogger and reports failure by returning false
 * or null. Load passes type resolution through FlowSerializationBinder.Instance.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using BelreTo.FlowEditor.Models;

namespace BelreTo.FlowEngine.Execution
{
    /// <summary>
    /// 流程文件存取：序列化为二进制格式文件。
    /// </summary>
    public static class FlowFileStore
    {
        /// <summary>
        /// 保存流程文件（覆写）。
        /// </summary>
        public static bool Save(FlowGraph graph, string path)
        {
            // A null graph or an empty path returns false at once, and nothing is logged; only
            // exceptions raised inside the try reach the log.
            if (graph == null || string.IsNullOrEmpty(path)) return false;
            try
            {
                var dir = Path.GetDirectoryName(path);
                // A bare file name such as a.flow gives an empty directory, so nothing is created
                // and the path resolves against the current working directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var bf = new BinaryFormatter();
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    bf.Serialize(fs, graph);
                return true;
            }
            catch (System.Exception ex)
            {
                AppLogger.Error($"流程保存失败: {path}", ex, nameof(FlowFileStore));
                return false;
            }
        }

        /// <summary>
        /// 加载流程文件。失败返回 null。
        /// </summary>
        public static FlowGraph Load(string path)
        {
            // A missing file returns null with no log entry; only failures while opening or
            // deserializing are logged.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                var bf = new BinaryFormatter();
                bf.Binder = FlowSerializationBinder.Instance;
                // If the root object is not a FlowGraph, the cast throws, and the catch below
                // turns that into a logged null.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    return (FlowGraph)bf.Deserialize(fs);
            }
            catch (System.Exception ex)
            {
                AppLogger.Error($"流程加载失败: {path}", ex, nameof(FlowFileStore));
                return null;
            }
        }
    }
}
