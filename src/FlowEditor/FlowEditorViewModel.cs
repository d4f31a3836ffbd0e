using System;
using System.Collections.Generic;
using BelreTo.FlowEditor.Models;
using BelreTo.FlowEngine;
using BelreTo.FlowEngine.Execution;
using Prism.Commands;

namespace BelreTo.FlowEditor
{
    /// <summary>
    /// 单个流程页签的编辑器 ViewModel：持有流程图，管理只读、未保存标记与流程导入/导出。
    /// </summary>
    public class FlowEditorViewModel : BindableBase
    {
        public FlowGraph Graph { get; }
        public bool IsSubFlow { get; }
        public FlowToolboxScope ToolboxScope { get; }

        /// <summary>流程图内容整体替换后触发（画布据此重建节点与连线）。</summary>
        public EventHandler GraphDataChanged;

        public DelegateCommand ImportFlowCommand { get; }
        public DelegateCommand ExportFlowCommand { get; }

        public FlowEditorViewModel(FlowGraph graph, bool isSubFlow, FlowToolboxScope toolboxScope)
        {
            Graph = graph;
            IsSubFlow = isSubFlow;
            ToolboxScope = toolboxScope;
            ImportFlowCommand = new DelegateCommand(ImportFlowFromDialog);
            ExportFlowCommand = new DelegateCommand(ExportFlowToDialog);
        }

        private double _canvasWidth;
        public double CanvasWidth { get => _canvasWidth; set => SetProperty(ref _canvasWidth, value); }

        private double _canvasHeight;
        public double CanvasHeight { get => _canvasHeight; set => SetProperty(ref _canvasHeight, value); }

        private bool _isRunning;
        public bool IsRunning { get => _isRunning; set => SetProperty(ref _isRunning, value); }

        private bool _isReadOnly;
        public bool IsReadOnly { get => _isReadOnly; private set => SetProperty(ref _isReadOnly, value); }

        public void SetReadOnly(bool readOnly) => IsReadOnly = readOnly;

        private bool _isDirty;
        public bool IsDirty { get => _isDirty; private set => SetProperty(ref _isDirty, value); }

        public void MarkDirty() => IsDirty = true;
        public void MarkClean() => IsDirty = false;

        private FlowNode _selectedNode;
        /// <summary>选中节点；公式选择树从 PluginLoader.SelectFlow 读取它。</summary>
        public FlowNode SelectedNode
        {
            get => _selectedNode;
            set
            {
                SetProperty(ref _selectedNode, value);
                PluginLoader.Instance.SelectFlow = value;
            }
        }

        /// <summary>以给定名称把流程图保存到 .aas 文件。</summary>
        public bool ExportFlow(string name, string path)
        {
            Graph.GraphName = name;
            return FlowFileStore.Save(Graph, path);
        }

        /// <summary>从 .aas 文件导入节点与连线，并标记为未保存。</summary>
        public bool ImportFlow(string path)
        {
            var loaded = FlowFileStore.Load(path);
            if (loaded == null) return false;
            ReplaceGraphContent(loaded);
            MarkDirty();
            return true;
        }

        /// <summary>
        /// 用读入的图替换本图的节点与连线：保留本图身份（GraphId/GraphName/Registry），
        /// 节点按本图重新初始化并把连线重映射到新 ID，最后触发 GraphDataChanged。
        /// </summary>
        internal void ReplaceGraphContent(FlowGraph loaded)
        {
            var idMap = new Dictionary<string, string>();
            foreach (var node in loaded.Nodes)
            {
                // InitializeNode 会换新 ID，先记下旧 ID 以便重映射连线（A→B 变为 A'→B'）。
                var oldId = node.NodeId;
                node.InitializeNode(Graph.GraphId, Graph.GraphName, Graph.Registry);
                if (!string.IsNullOrEmpty(oldId)) idMap[oldId] = node.NodeId;
            }
            foreach (var conn in loaded.Connections)
            {
                if (idMap.TryGetValue(conn.SourceNodeId, out var source)) conn.SourceNodeId = source;
                if (idMap.TryGetValue(conn.TargetNodeId, out var target)) conn.TargetNodeId = target;
            }

            Graph.Nodes.Clear();
            foreach (var n in loaded.Nodes) Graph.Nodes.Add(n);
            Graph.Connections.Clear();
            foreach (var c in loaded.Connections) Graph.Connections.Add(c);

            GraphDataChanged?.Invoke(Graph, null);
        }

        // 文件对话框只在命令方法里创建，类本身不依赖 WPF 即可加载。
        private void ImportFlowFromDialog()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "流程文件 (*.aas)|*.aas" };
            if (dlg.ShowDialog() == true) ImportFlow(dlg.FileName);
        }

        private void ExportFlowToDialog()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "流程文件 (*.aas)|*.aas",
                FileName = Graph.GraphName + ProductManager.FlowExtension
            };
            if (dlg.ShowDialog() == true) ExportFlow(Graph.GraphName, dlg.FileName);
        }
    }
}
