/*
 * Draws a WPF flow-chart node whose look comes from a default theme style keyed to this control's
 * own type, with its FlowNode taken from DataContext. When the template is applied, it looks up
 * six named parts, any of which may be missing, and paints each one it finds with a brush chosen
 * by the node's IsEnabled flag. UpdateDisabledVisual can be called again later to repaint after
 * that flag changes, since nothing in this class watches the flag itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using BelreTo.FlowEditor.Models;

namespace BelreTo.FlowEditor.Controls
{
    /// <summary>
    /// 自定义流程节点控件：动态切换模板、禁用时变灰。
    /// </summary>
    public class NodeControl : Control
    {
        public const double DefaultWidth = 160.0;
        public const double DefaultHeight = 42.0;

        private Border? _rectNode;
        private Border? _loopNode;
        private Border? _groupMainBorder;
        private Border? _endMainBorder;
        private Border? _exceptionBranchNode;
        private Path? _diamondPath;

        static NodeControl()
        {
            // Makes WPF look for the style keyed by typeof(NodeControl), so the template that
            // holds the named parts comes from that theme style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NodeControl),
                new FrameworkPropertyMetadata(typeof(NodeControl)));
        }

        /// <summary>
        /// Returns null while DataContext is unset or holds something other than a FlowNode.
        /// </summary>
        public FlowNode? GetNode() => DataContext as FlowNode;

        /// <summary>
        /// 获取各模板子部件并刷新禁用态视觉。
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A part that is missing or of another type yields null here, so every field may stay
            // null and is checked before use.
            _rectNode = GetTemplateChild("RectNode") as Border;
            _loopNode = GetTemplateChild("LoopNode") as Border;
            _groupMainBorder = GetTemplateChild("GroupMainBorder") as Border;
            _endMainBorder = GetTemplateChild("EndMainBorder") as Border;
            _exceptionBranchNode = GetTemplateChild("ExceptionBranchNode") as Border;
            _diamondPath = GetTemplateChild("DiamondPath") as Path;
            // Runs after the lookups so that freshly built parts get the brush at once.
            UpdateDisabledVisual();
        }

        /// <summary>
        /// 依据 FlowNode.IsEnabled 切换节点背景（禁用时置灰）。
        /// </summary>
        public void UpdateDisabledVisual()
        {
            var node = GetNode();
            // A missing node counts as disabled: with no FlowNode, the key is
            // "SecondaryTextBrush".
            var brushKey = node is not null && node.IsEnabled ? "RegionBrush" : "SecondaryTextBrush";

            // SetResourceReference keeps a dynamic link to the resource, so replacing the brush in
            // resources repaints the background.
            if (_rectNode != null) _rectNode.SetResourceReference(BackgroundProperty, brushKey);
            if (_loopNode != null) _loopNode.SetResourceReference(BackgroundProperty, brushKey);
            if (_groupMainBorder != null) _groupMainBorder.SetResourceReference(BackgroundProperty, brushKey);
            if (_endMainBorder != null) _endMainBorder.SetResourceReference(BackgroundProperty, brushKey);
            if (_exceptionBranchNode != null) _exceptionBranchNode.SetResourceReference(BackgroundProperty, brushKey);
            // A Path has no Background, so the diamond shape is tinted through Shape.FillProperty
            // instead.
            if (_diamondPath != null) _diamondPath.SetResourceReference(Shape.FillProperty, brushKey);
        }
    }
}
