/*
 * Holds one flow's properties for the flow list, the PropertyGrid and serialization, and raises
 * change notifications through SetProperty. The constructor builds the flow's graph and a
 * main-scope editor view model. The editor and the graph are not serialized, and canvas size
 * changes are pushed into that editor. FlowRunner uses TriggerType to pick main flows,
 * LoopIntervalMs to wait between loop iterations, and Graph and EditorVm when executing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BelreTo.FlowEditor;
using BelreTo.FlowEditor.Models;

namespace BelreTo.FlowEngine.Execution
{
    /// <summary>
    /// 流程标签项。集中定义流程的基本属性，供左侧流程列表、中间 PropertyGrid 和序列化共用。
    /// </summary>
    [Serializable]
    public class FlowTabItem : BindableBase
    {
        private string _name;
        private bool _isActive;

        [DisplayName("1.流程名称")]
        [Category("I.基本信息")]
        [Description("流程的显示名称")]
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        [Browsable(false)]
        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        /// <summary>
        /// Not serialized. The constructor creates it, and FlowRunner treats a null graph as a
        /// failed run.
        /// </summary>
        [Browsable(false)]
        [field: NonSerialized]
        public FlowGraph Graph { get; set; }

        [Browsable(false)]
        [field: NonSerialized]
        public FlowEditorViewModel EditorVm { get; set; }

        // ==================== 基础配置 ====================

        [DisplayName("2.循环次数")]
        [Category("I.基本信息")]
        [Description("循环次数。-1=无限循环, 0=跳过不执行, 其他=按次数执行")]
        public int LoopCount
        {
            get => _loopCount;
            set => SetProperty(ref _loopCount, value);
        }

        [DisplayName("3.触发类型")]
        [Category("I.基本信息")]
        [Description("主流程触发：随主流程自动执行。事件触发：需外部事件触发。")]
        public TriggerType TriggerType
        {
            get => _triggerType;
            set => SetProperty(ref _triggerType, value);
        }

        [DisplayName("4.循环间隔(ms)")]
        [Category("I.基本信息")]
        [Description("循环运行模式下，单轮流程结束后等待多少毫秒再开始下一轮。最小1ms，防止空流程卡CPU。")]
        public int LoopIntervalMs
        {
            get => _loopIntervalMs;
            // Values below 1 are stored as 1. For example, 0 or -5 becomes 1 ms, and
            // RunSingleTabLoopAsync waits this long between iterations.
            set => SetProperty(ref _loopIntervalMs, value < 1 ? 1 : value);
        }

        // ==================== 画布设置 ====================

        [DisplayName("1.画布宽度")]
        [Category("II.画布设置")]
        [Description("画布的宽度（像素）")]
        public double CanvasWidth
        {
            get => _canvasWidth;
            // 尺寸变化时同步到编辑器画布。
            set { if (SetProperty(ref _canvasWidth, value)) EditorVm.CanvasWidth = value; }
        }

        [DisplayName("2.画布高度")]
        [Category("II.画布设置")]
        [Description("画布的高度（像素）")]
        public double CanvasHeight
        {
            get => _canvasHeight;
            // As with width, the value is pushed to the editor only when SetProperty reports a
            // change, and EditorVm must be non-null at that point.
            set { if (SetProperty(ref _canvasHeight, value)) EditorVm.CanvasHeight = value; }
        }

        /// <summary>
        /// These initializers run before the constructor body, so the editor is given 5000 × 3500
        /// when the item is created.
        /// </summary>
        private int _loopCount = 1;
        private TriggerType _triggerType = TriggerType.MainFlow;
        private int _loopIntervalMs = 10;
        private double _canvasWidth = 5000;
        private double _canvasHeight = 3500;

        /// <summary>
        /// 流程输出映射表。
        /// </summary>
        [Browsable(false)]
        [field: NonSerialized]
        public Dictionary<string, string> ModuleOutputs { get; set; } = new Dictionary<string, string>();

        // ==================== 构造函数 ====================

        public FlowTabItem(string name)
        {
            // The name is assigned to the field directly, so construction raises no change
            // notification. The graph gets the same name.
            _name = name;
            Graph = new FlowGraph { GraphName = name };
            // 主流程画板的工具箱只放主流程作用域的插件。
            EditorVm = new FlowEditorViewModel(Graph, false, FlowToolboxScope.Main);
            EditorVm.CanvasWidth = _canvasWidth;
            EditorVm.CanvasHeight = _canvasHeight;
        }
    }
}
