/*
 * Holds serializable settings for a flow and for a product's home page. ProductMeta keeps its home
 * frames as a list of named items with a status-dot flag, and resolves names and dot flags by
 * index with defaults. It can also convert the older frame count and semicolon-separated strings
 * into that list. The Browsable(false) legacy fields stay for reading old data and are cleared
 * once migrated.
 */
using System;
using System.ComponentModel;
using PropertyGridLib.Attributes;

namespace BelreTo.FlowEditor.ProductModels
{
    [Serializable]
    public class FlowMeta
    {
        public string Name { get; set; } = "";
        public int LoopCount { get; set; } = 1;
        public int TriggerType { get; set; } = 0;
        public double CanvasWidth { get; set; } = 5000;
        public double CanvasHeight { get; set; } = 3500;
        public int LoopIntervalMs { get; set; } = 10;
    }

    [Serializable]
    public class HomeFrameItem
    {
        [DisplayName("1.画面名称")]
        [Description("显示在画面框顶部标题栏")]
        public string Name { get; set; } = "";

        [DisplayName("2.显示状态圆点")]
        [Description("勾选后该画面框右上角显示 OK/NG 状态圆点")]
        public bool ShowDot { get; set; } = false;

        public override string ToString() => Name;
    }

    [Serializable]
    public class ProductMeta
    {
        [Browsable(false)] public string Name { get; set; } = "";
        [Browsable(false)] public int Sequence { get; set; }

        /// <summary>
        /// 主页画面列表。
        /// 空列表 = 主页面不显示画面框。
        /// </summary>
        [Category("I.基本信息")]
        [DisplayName("1.画面列表")]
        [Description("添加/删除主页画面；空列表 = 主页面不显示画面框")]
        [CollectionEditor(CanAdd = true, CanRemove = true, CanSort = true)]
        public System.Collections.Generic.List<HomeFrameItem> HomeFrames { get; set; } = new();

        [Browsable(false)] public int HomeFrameCount { get; set; } = 0;
        [Browsable(false)] public string HomeFrameNames { get; set; } = "";
        [Browsable(false)] public string HomeFrameShowDot { get; set; } = "";

        /// <summary>按索引取画面名：优先取 HomeFrames，没有则使用默认名</summary>
        public string GetFrameName(int index)
        {
            // Out-of-range indices and blank names fall back to a one-based default: index 2 with
            // two frames gives 画面3.
            if (index >= 0 && HomeFrames != null && index < HomeFrames.Count)
            {
                string name = HomeFrames[index].Name;
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            return string.Format("画面{0}", index + 1);
        }

        /// <summary>按索引取状态圆点开关（有 HomeFrames 时按索引取）</summary>
        public bool GetFrameShowDot(int index)
        {
            if (index >= 0 && HomeFrames != null && index < HomeFrames.Count)
                return HomeFrames[index].ShowDot;
            return false;
        }

        /// <summary>从旧 HomeFrameCount/HomeFrameNames 迁移到 HomeFrames 列表（向后兼容）</summary>
        public void MigrateLegacyFrames()
        {
            // Migration runs only when the list is empty and a legacy count is positive, so
            // calling it again after migrating does nothing.
            if (HomeFrames is { Count: > 0 }) return;
            if (HomeFrameCount <= 0) return;
            // Splits on ASCII or full-width semicolons and drops empty segments, so later names
            // shift left: a count of 3 with "A;;C" yields A, C, 画面3.
            var names = (HomeFrameNames ?? "").Split(new[] { ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            var dots = (HomeFrameShowDot ?? "").Split(new[] { ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < HomeFrameCount; i++)
            {
                string name = i < names.Length ? names[i].Trim() : "";
                if (string.IsNullOrWhiteSpace(name))
                    name = string.Format("画面{0}", i + 1);
                // A dot is on only when its segment parses as a bool true, case-insensitively;
                // missing or unparsable segments give false.
                bool dot = i < dots.Length && bool.TryParse(dots[i].Trim(), out var d) && d;
                HomeFrames.Add(new HomeFrameItem { Name = name, ShowDot = dot });
            }
            // Clearing the legacy fields leaves the list as the only source of frame data.
            HomeFrameCount = 0;
            HomeFrameNames = "";
            HomeFrameShowDot = "";
        }

        [Category("I.基本信息")]
        [DisplayName("2.画面排列")]
        [Description("水平优先 = 按行铺设；垂直优先 = 按列铺设")]
        public FrameArrangeMode HomeFrameArrange { get; set; } = FrameArrangeMode.水平优先;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsHorizontalArrange { get => HomeFrameArrange == FrameArrangeMode.水平优先; set { if (value) HomeFrameArrange = FrameArrangeMode.水平优先; } }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsVerticalArrange { get => HomeFrameArrange == FrameArrangeMode.垂直优先; set { if (value) HomeFrameArrange = FrameArrangeMode.垂直优先; } }

        [Category("I.基本信息")]
        [DisplayName("3.产品描述")]
        [Description("产品的备注说明")]
        public string Description { get; set; } = "";
    }
}
