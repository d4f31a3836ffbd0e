/*
 * Draws one dashed alignment line between two points over an adorned element while a
 * multi-selection is dragged. The endpoints are fixed in the constructor, so a different line
 * needs a new instance, and every instance shares one frozen pen.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BelreTo.FlowEditor.Controls
{
    /// <summary>
    /// 多选拖拽选区时的对齐虚线装饰器。
    /// </summary>
    public class SelectionAlignLine : Adorner
    {
        private readonly Point _start;
        private readonly Point _end;

        private static readonly Pen AlignPen;

        static SelectionAlignLine()
        {
            // A single pen, 1.5 units wide and dashed, is built once for every instance of this
            // adorner.
            AlignPen = new Pen(new SolidColorBrush(Color.FromRgb(0xE6, 0xA7, 0x00)), 1.5)
            {
                DashStyle = DashStyles.Dash
            };
            // Freezing makes the shared static pen read-only, so WPF skips change tracking for it
            // and it may be used from any thread.
            AlignPen.Freeze();
        }

        /// <summary>
        /// 构造对齐虚线：adornedElement 为被装饰元素；start/end 为虚线两端（装饰器坐标）。
        /// </summary>
        public SelectionAlignLine(UIElement adornedElement, Point start, Point end) : base(adornedElement)
        {
            _start = start;
            _end = end;
        }

        /// <summary>
        /// 绘制虚线预览；坐标非法时不绘制。
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // If any coordinate is NaN, nothing is drawn, so an unset point leaves the adorner
            // blank.
            if (double.IsNaN(_start.X) || double.IsNaN(_start.Y) ||
                double.IsNaN(_end.X) || double.IsNaN(_end.Y))
                return;
            drawingContext.DrawLine(AlignPen, _start, _end);
        }
    }
}
