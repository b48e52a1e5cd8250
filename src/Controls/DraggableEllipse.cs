/*
 * Stroke-only ellipse that draws an outline inscribed in the rectangle it is given. It converts
 * its size, position, rotation, Z order and stroke thickness to and from LabelObject by dividing
 * or multiplying pixel values by mmToPx.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using TelneVan.Models;

namespace TelneVan.Controls
{
    public class DraggableEllipse : DrawableShapeBase
    {
        protected override FrameworkElement CreateInner()
        {
            // 基底の中身をそのまま返す
            return base.CreateInner();
        }

        protected override void Draw(DrawingContext dc, Pen pen, Rect rect)
        {
            // Frozen geometry is immutable and cheaper for WPF to render; the null fill brush
            // leaves the inside transparent, so only the pen's outline shows.
            var g = new EllipseGeometry(rect);
            g.Freeze();
            // 塗りは基本 null
            dc.DrawGeometry(null, pen, g);
        }

        public void SetStrokeThickness(double v) => StrokeThickness = v;
        public double GetStrokeThickness() => StrokeThickness;


        public override LabelObject ToLabelObject(double mmToPx)
        => new LabelObject
             {
                 Type = "Ellipse",
                 Name = DisplayName,
                 DataField = DataField,
                 X = Canvas.GetLeft(this) / mmToPx,
                 Y = Canvas.GetTop(this) / mmToPx,
                 Width = Width / mmToPx,
                 Height = Height / mmToPx,
                 Rotation = this.Rotation,
                 ZIndex = Panel.GetZIndex(this),
                 Stroke = StrokeThickness
             };

        /// <summary>
        /// Example: Width 20 with mmToPx 4 restores 80 px. A blank name keeps the current
        /// DisplayName, and a stroke of zero or less keeps the current thickness.
        /// </summary>
        public override void FromLabelObject(LabelObject obj, double mmToPx)
        {
            DisplayName = string.IsNullOrWhiteSpace(obj.Name) ? DisplayName : obj.Name;
            Width = obj.Width * mmToPx;
            Height = obj.Height * mmToPx;
            Canvas.SetLeft(this, obj.X * mmToPx);
            Canvas.SetTop(this, obj.Y * mmToPx);
            this.Rotation = obj.Rotation;
            Panel.SetZIndex(this, obj.ZIndex);
            if (obj.Stroke > 0) StrokeThickness = obj.Stroke;
            DataField = obj.DataField;
        }
    }
}
