/*
 * Draws a black rectangle outline as a label item. DrawableShapeBase computes the pen and the
 * rectangle inside the stroke and calls Draw, and this class adds saving and loading of position,
 * size and stroke in millimetres.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneVan.Models;

namespace TelneVan.Controls
{
    public class DraggableRectangle : DrawableShapeBase
    {
        protected override FrameworkElement CreateInner() => base.CreateInner();

        protected override void Draw(DrawingContext dc, Pen pen, Rect rect)
        {
            // A null brush means only the outline is drawn and the inside stays empty.
            dc.DrawRectangle(null, pen, rect);
        }

        public void SetStrokeThickness(double v) => StrokeThickness = v;
        public double GetStrokeThickness() => StrokeThickness;

        public override LabelObject ToLabelObject(double mmToPx)
        {
            return new LabelObject
            {
                Type = "Rectangle",
                Name = DisplayName,
                DataField = DataField,
                X = Canvas.GetLeft(this) / mmToPx,
                Y = Canvas.GetTop(this) / mmToPx,
                Width = Width / mmToPx,
                Height = Height / mmToPx,
                Rotation = Rotation,
                ZIndex = Canvas.GetZIndex(this),
                Stroke = StrokeThickness
            };
        }

        public override void FromLabelObject(LabelObject obj, double mmToPx)
        {
            // A blank saved name keeps the current display name.
            DisplayName = string.IsNullOrWhiteSpace(obj.Name) ? DisplayName : obj.Name!;
            Width = obj.Width * mmToPx;
            Height = obj.Height * mmToPx;
            Canvas.SetLeft(this, obj.X * mmToPx);
            Canvas.SetTop(this, obj.Y * mmToPx);
            Rotation = obj.Rotation;
            Canvas.SetZIndex(this, obj.ZIndex);
            // A stored stroke of zero or less keeps the current thickness; the StrokeThickness
            // setter ignores such values anyway.
            if (obj.Stroke > 0) StrokeThickness = obj.Stroke;
            DataField = obj.DataField;
        }
    }
}
