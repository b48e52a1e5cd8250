/*
 * Straight line drawn horizontally or vertically through the centre of its box; the box is
 * reshaped when the orientation flips, so the long side follows the line. Size, position,
 * rotation, Z order, stroke and orientation round-trip through LabelObject.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using TelneVan.Models;

namespace TelneVan.Controls
{
    public class DraggableLine : DrawableShapeBase
    {
        private bool _isVertical;

        public bool IsVertical
        {
            get => _isVertical;
            set
            {
                // Only a real change reshapes the box and redraws, so setting the same value
                // leaves Width and Height alone.
                if (_isVertical == value) return;
                _isVertical = value;
                AdjustDimensionsForOrientation();
                InvalidateVisual();
            }
        }

        protected override FrameworkElement CreateInner()
        {
            return base.CreateInner(); // 親が透明の背景Canvasを用意する
        }

        protected override void Draw(System.Windows.Media.DrawingContext dc, Pen pen, Rect rect)
        {
            // rect は LabelObject の Width/Height に一致
            if (IsVertical)
            {
                // The line crosses the centre of the short axis and spans the full length; for
                // example a rect at (0, 0) sized 100 by 2 draws from (0, 1) to (100, 1).
                double x = rect.Left + rect.Width / 2.0;
                dc.DrawLine(pen, new Point(x, rect.Top), new Point(x, rect.Bottom));
            }
            else
            {
                double y = rect.Top + rect.Height / 2.0;
                dc.DrawLine(pen, new Point(rect.Left, y), new Point(rect.Right, y));
            }
        }

        public void SetStrokeThickness(double v) => StrokeThickness = v;
        public double GetStrokeThickness() => StrokeThickness;

        // 保存：いわゆる余白量を含まない、見た目そのままの寸法で保存する
        public override LabelObject ToLabelObject(double mmToPx)
         => new LabelObject
            {
                Type = "Line",
                Name = DisplayName,
                DataField = DataField,
                X = Canvas.GetLeft(this) / mmToPx,
                Y = Canvas.GetTop(this) / mmToPx,
                Width = Width / mmToPx,   // ★ そのまま
                Height = Height / mmToPx,  // ★ そのまま
                Rotation = this.Rotation,
                ZIndex = Panel.GetZIndex(this),
                Stroke = StrokeThickness,   // ★見た目の太さを保存
                IsVertical = _isVertical
            };

        // 復元：Entity を復元する
        public override void FromLabelObject(LabelObject obj, double mmToPx)
        {
            DisplayName = string.IsNullOrWhiteSpace(obj.Name) ? DisplayName : obj.Name;

            Width = obj.Width * mmToPx;    // ★ そのまま
            Height = obj.Height * mmToPx;  // ★ そのまま
            Canvas.SetLeft(this, obj.X * mmToPx);
            Canvas.SetTop(this, obj.Y * mmToPx);
            this.Rotation = obj.Rotation;
            Panel.SetZIndex(this, obj.ZIndex);
            if (obj.Stroke > 0) StrokeThickness = obj.Stroke;
            // Width and Height are restored before IsVertical; turning vertical then re-derives
            // the box from the saved sizes, which are already oriented, so a saved 2 by 100 stays
            // 2 by 100.
            IsVertical = obj.IsVertical;
            DataField = obj.DataField;

        }

        private void AdjustDimensionsForOrientation()
        {
            double requestedWidth = Width;
            double requestedHeight = Height;

            // Unset, non-positive or infinite sizes fall back to the laid-out size, or to 2 before
            // layout.
            if (double.IsNaN(requestedWidth) || requestedWidth <= 0 || requestedWidth == double.PositiveInfinity)
                requestedWidth = (ActualWidth > 0) ? ActualWidth : 2d;
            if (double.IsNaN(requestedHeight) || requestedHeight <= 0 || requestedHeight == double.PositiveInfinity)
                requestedHeight = (ActualHeight > 0) ? ActualHeight : 2d;

            // The longer side becomes the length and the shorter the thickness, each at least 1.
            // Example: 100 by 2 switched to vertical gives Width 2 and Height 100.
            double lineLength = System.Math.Max(requestedWidth, requestedHeight);
            double thickness = System.Math.Min(requestedWidth, requestedHeight);

            if (_isVertical)
            {
                Width = System.Math.Max(1d, thickness);
                Height = System.Math.Max(1d, lineLength);
            }
            else
            {
                Width = System.Math.Max(1d, lineLength);
                Height = System.Math.Max(1d, thickness);
            }
        }
    }
}
