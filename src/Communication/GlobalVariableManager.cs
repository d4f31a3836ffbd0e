using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using BelreTo.Communication.Config;
using Newtonsoft.Json;

namespace BelreTo.Communication
{
    /// <summary>全局变量管理器：当前产品的全局变量及其快照文件读写。</summary>
    public class GlobalVariableManager
    {
        public static GlobalVariableManager Instance { get; } = new GlobalVariableManager();

        public ObservableCollection<GlobalVariable> Variables { get; } = new ObservableCollection<GlobalVariable>();

        /// <summary>变量整体替换后触发（ResultRegistry 据此刷新全局变量）。</summary>
        public event Action VariablesChanged;

        /// <summary>把全部变量写成缩进的 JSON。</summary>
        public void SaveSnapshot(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(Variables, Formatting.Indented));
        }

        /// <summary>用文件中的变量替换当前变量；文件缺失或无法读取时清空并返回 false。</summary>
        public bool LoadSnapshot(string path)
        {
            List<GlobalVariable> loaded = null;
            try
            {
                if (File.Exists(path))
                    loaded = JsonConvert.DeserializeObject<List<GlobalVariable>>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                AppLogger.Error($"全局变量读取失败: {path}", ex, nameof(GlobalVariableManager));
            }
            Variables.Clear();
            foreach (var v in loaded ?? new List<GlobalVariable>()) Variables.Add(v);
            VariablesChanged?.Invoke();
            return loaded != null;
        }

        /// <summary>读取 Config 目录下的 global_events.json；缺失或无法读取时给空配置。</summary>
        public static GlobalEventConfig LoadGlobalEventConfig()
        {
            try
            {
                var path = Path.Combine(PathHelper.ConfigDir, "global_events.json");
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<GlobalEventConfig>(File.ReadAllText(path)) ?? new GlobalEventConfig();
            }
            catch (Exception ex)
            {
                AppLogger.Error("全局事件配置读取失败", ex, nameof(GlobalVariableManager));
            }
            return new GlobalEventConfig();
        }
    }
}
