/*
 * Base for label items drawn as outlines rather than built from child controls. CreateInner
 * supplies an empty Border and turns on layout rounding, pixel snapping and aliased edges for the
 * control. OnRender makes a black pen of the current stroke, a rectangle inset by half the stroke
 * and guidelines on the stroke centres, then passes them to the subclass's Draw. Changing
 * StrokeThickness triggers a redraw.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelneVan.Controls
{
    public abstract class DrawableShapeBase : DraggableControl
    {
        private double _stroke = 1.0;

        public double StrokeThickness
        {
            get => _stroke;
            set
            {
                // Zero and negative thickness are ignored, so the stroke always stays positive.
                if (value <= 0) return;
                _stroke = value;
                InvalidateVisual();
            }
        }

        protected abstract void Draw(DrawingContext dc, Pen pen, Rect rect);

        protected override FrameworkElement CreateInner()
        {
            var border = new Border();
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            return border;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Nothing is drawn before the control has a size.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            // The outline is centred half a stroke in, so it starts at the edge and whole-number
            // strokes cover whole pixels. Example: thickness 1 draws at 0.5, thickness 2 at 1.
            double offset = StrokeThickness / 2;

            // The rectangle shrinks by one full stroke so the outer edge of the stroke lies on the
            // control's edge. Example: at width 100 with stroke 2, the rectangle starts at x 1
            // with width 98, and the stroke covers 0 to 100.
            var rect = new Rect(
                offset,
                offset,
                Math.Max(0, ActualWidth - StrokeThickness),
                Math.Max(0, ActualHeight - StrokeThickness)
            );

            var pen = new Pen(Brushes.Black, StrokeThickness)
            {
                LineJoin = PenLineJoin.Miter,
                StartLineCap = PenLineCap.Flat,
                EndLineCap = PenLineCap.Flat
            };
            pen.Freeze();

            // The guidelines align the stroke centres to device pixels, which works with the
            // aliased edge mode to give sharp lines.
            var gl = new GuidelineSet();
            gl.GuidelinesX.Add(offset);
            gl.GuidelinesX.Add(ActualWidth - offset);
            gl.GuidelinesY.Add(offset);
            gl.GuidelinesY.Add(ActualHeight - offset);

            dc.PushGuidelineSet(gl);
            Draw(dc, pen, rect);
            dc.Pop();
        }
    }
}
