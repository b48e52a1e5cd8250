/*
 * Shows four square handles on the corners of an element so the user can resize it by dragging.
 * The handles live in a private visual collection, which the overridden child count and lookup
 * expose so WPF draws them and routes input to them. ArrangeOverride centres each handle on a
 * corner of the element's current actual size. Each drag turns into a signed width and height
 * change in Resize, which moves the left or top edge on the Canvas when needed and then asks for
 * the handles to be placed again. Resizing only happens when the element sits directly in a
 * Canvas.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TelneVan.Adorners
{
    public class ResizeAdorner : Adorner
    {
        private readonly Thumb _topLeft, _topRight, _bottomLeft, _bottomRight;
        /// <summary>
        /// The handles must be in this collection; it backs VisualChildrenCount and GetVisualChild,
        /// and without it they would not render or receive drags.
        /// </summary>
        private readonly VisualCollection _visuals;
        private const double ThumbSize = 8.0;

        public ResizeAdorner(UIElement adorned) : base(adorned)
        {
            _visuals = new VisualCollection(this);

            _topLeft = BuildThumb(Cursors.SizeNWSE);
            _topRight = BuildThumb(Cursors.SizeNESW);
            _bottomLeft = BuildThumb(Cursors.SizeNESW);
            _bottomRight = BuildThumb(Cursors.SizeNWSE);

            // Left and top handles negate the drag so that moving outward grows the element.
            // Example: dragging the top-left handle 5 px left gives HorizontalChange -5 and dx 5,
            // so the width grows by 5 and Canvas.Left drops by 5, keeping the right edge in place.
            _topLeft.DragDelta += (s, e) => Resize(-e.HorizontalChange, -e.VerticalChange, leftSide: true, topSide: true);
            _topRight.DragDelta += (s, e) => Resize(e.HorizontalChange, -e.VerticalChange, leftSide: false, topSide: true);
            _bottomLeft.DragDelta += (s, e) => Resize(-e.HorizontalChange, e.VerticalChange, leftSide: true, topSide: false);
            _bottomRight.DragDelta += (s, e) => Resize(e.HorizontalChange, e.VerticalChange, leftSide: false, topSide: false);

            _visuals.Add(_topLeft);
            _visuals.Add(_topRight);
            _visuals.Add(_bottomLeft);
            _visuals.Add(_bottomRight);
        }

        private Thumb BuildThumb(Cursor cursor)
        {
            return new Thumb
            {
                Cursor = cursor,
                Width = ThumbSize,
                Height = ThumbSize,
                Background = Brushes.White,
                BorderBrush = Brushes.DodgerBlue,
                BorderThickness = new Thickness(1)
            };
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var el = (FrameworkElement)AdornedElement;
            double w = el.ActualWidth;
            double h = el.ActualHeight;

            // Subtracting half the size centres each 8 px handle on its corner. Example: for an
            // element 100 wide, the top-right handle spans x 96 to 104.
            _topLeft.Arrange(new Rect(-ThumbSize / 2, -ThumbSize / 2, ThumbSize, ThumbSize));
            _topRight.Arrange(new Rect(w - ThumbSize / 2, -ThumbSize / 2, ThumbSize, ThumbSize));
            _bottomLeft.Arrange(new Rect(-ThumbSize / 2, h - ThumbSize / 2, ThumbSize, ThumbSize));
            _bottomRight.Arrange(new Rect(w - ThumbSize / 2, h - ThumbSize / 2, ThumbSize, ThumbSize));

            return finalSize;
        }

        private void Resize(double dx, double dy, bool leftSide, bool topSide)
        {
            var el = (FrameworkElement)AdornedElement;
            // Only Canvas children have a Left and Top to adjust, so under any other parent a drag
            // changes nothing.
            if (el.Parent is not Canvas) return;

            double newW = el.Width + dx;
            double newH = el.Height + dy;

            // The size never drops below 20 px in either direction.
            if (newW < 20) newW = 20;
            if (newH < 20) newH = 20;

            // move para manter cantos quando redimensiona à esquerda/topo
            if (leftSide) Canvas.SetLeft(el, Canvas.GetLeft(el) - dx);
            if (topSide) Canvas.SetTop(el, Canvas.GetTop(el) - dy);

            el.Width = newW;
            el.Height = newH;

            // Placing the handles again makes them follow the new corners.
            InvalidateArrange();
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];

        protected override void OnRender(DrawingContext dc)
        {
            // Somente thumbs (já são children no VisualCollection)
            base.OnRender(dc);
        }
    }
}
