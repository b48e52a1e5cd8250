/*
 * Base for items placed on a canvas-like surface that the user can drag with the left mouse
 * button, rotate, reorder in Z and convert to and from LabelObject. Mouse handling runs in three
 * steps. Button down records the start point and captures the mouse. Moves past the system drag
 * threshold reposition the control through Canvas.Left/Top and raise PositionChanged. Button up
 * clears the state and releases capture. The drag state fields are shared by these handlers and
 * the DraggingEnabled setter, which resets them; derived classes supply visual content through
 * CreateInner, and the Z-order methods behind the default context menu raise OrderChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using TelneVan.Models;

namespace TelneVan.Controls
{
    public abstract class DraggableControl : ContentControl
    {
        /// <summary>
        /// Mouse-down means the left button went down on this control and capture is held; dragging
        /// only becomes true once the pointer has moved past the system threshold.
        /// </summary>
        private bool _isDragging, _isMouseDown;
        private Point _dragStart;
        private double _startLeft, _startTop;
        /// <summary>
        /// Pointer position inside this control at mouse-down, subtracted from the canvas pointer
        /// position so the grabbed point stays under the cursor.
        /// </summary>
        private Point _clickOffset;
        private Canvas _dragCanvas;
        /// <summary>
        /// Element that positions are measured against during a press; _dragCanvas is the same
        /// object when it is a Canvas and null otherwise, which selects the movement formula.
        /// </summary>
        private UIElement _dragSurface;

        private bool _draggingEnabled = true;

        public bool DraggingEnabled
        {
            get => _draggingEnabled;
            set
            {
                if (_draggingEnabled == value) return;
                _draggingEnabled = value;

                // Disabling during a press releases capture and clears the state here, because the
                // button-up handler returns early once dragging is disabled and would not reset
                // it.
                if (!_draggingEnabled)
                {
                    if (_isMouseDown)
                    {
                        _isDragging = false;
                        ReleaseMouseCapture();
                    }
                    _dragSurface = null;
                    _dragCanvas = null;
                    _isMouseDown = false;
                }
            }
        }




        public static readonly DependencyProperty DisplayNameProperty =
            DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(DraggableControl),
                new PropertyMetadata("Control"));

        public string DisplayName
        {
            get => (string)GetValue(DisplayNameProperty);
            set => SetValue(DisplayNameProperty, value);
        }

        public static readonly DependencyProperty DataFieldProperty =
            DependencyProperty.Register(nameof(DataField), typeof(string), typeof(DraggableControl),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Empty and whitespace values read back as null while null is stored as an empty string,
        /// so assigning null, "" or "  " all read back as null.
        /// </summary>
        public string DataField
        {
            get {
                // 常にプロパティを参照し、空なら null を返す仕様
                string val = (string)GetValue(DataFieldProperty);
                return string.IsNullOrWhiteSpace(val) ? null : val;
            }
            set { SetValue(DataFieldProperty, value ?? string.Empty); }
        }

        public event EventHandler Selected;
        public event EventHandler Unselected;
        public event EventHandler<(double x, double y)> PositionChanged;
        public event EventHandler OrderChanged;

        /// <summary>
        /// Single transform behind Rotation; if RenderTransform were replaced elsewhere, Rotation
        /// changes would no longer show.
        /// </summary>
        private readonly RotateTransform _rotateTransform = new RotateTransform(0);

        protected DraggableControl()
        {
            Focusable = false;
            Cursor = Cursors.Arrow;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;

            // ★回転はここで一元化
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = _rotateTransform;

            // CreateInner is virtual and runs inside this base constructor, so an override sees
            // its own field initializers but nothing its constructor body sets.
            var inner = CreateInner();
            if (inner != null) Content = inner;

            // 親側で ContextMenu を差していたらここで差さなくてOK
            if (ContextMenu == null) ContextMenu = BuildDefaultContextMenu();

            // Registered with handledEventsToo set, so these handlers run even when an inner
            // element has already marked the mouse event handled.
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown), true);
            AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(OnPreviewMouseMove), true);
            AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp), true);
            // A right-button press only raises Selected and starts no drag.
            AddHandler(PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler((s, e) => RaiseSelected()), true);
        }


        public double Rotation
        {
            get => _rotateTransform.Angle;
            set => _rotateTransform.Angle = value;
        }

        // 派生クラスはここで「中身」を作る（Contentを汚さない）
        protected virtual FrameworkElement CreateInner()
        {
            return new Border
            {
                Background = Brushes.Transparent,
                SnapsToDevicePixels = true
            };
        }

        

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_draggingEnabled) return;
            // A double-click raises Selected and is marked handled without entering the press
            // state, so it never starts a drag.
            if (e.ClickCount == 2)
            {
                RaiseSelected();
                e.Handled = true;
                return;
            }

            _isMouseDown = true;
            _isDragging = false;

            CaptureMouse();

            _dragSurface = FindDragSurface() ?? this;
            _dragCanvas = _dragSurface as Canvas;

            // Example: a press at (30, 40) on the surface and (10, 5) inside the control stores
            // both, and later moves are measured from (30, 40).
            _dragStart = e.GetPosition(_dragSurface);
            _clickOffset = e.GetPosition(this);

            _startLeft = Canvas.GetLeft(this);
            _startTop = Canvas.GetTop(this);
            // An unset Canvas.Left or Top reads as NaN; it is treated as 0 so the offset
            // arithmetic in the move handler stays finite.
            if (double.IsNaN(_startLeft)) _startLeft = 0;
            if (double.IsNaN(_startTop)) _startTop = 0;

        }


        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_draggingEnabled) return;
            if (!_isMouseDown) return;

            // Falls back to a fresh search if the press state has no surface.
            var surface = _dragSurface ?? FindDragSurface() ?? this;
            var p = e.GetPosition(surface);

            var dx = p.X - _dragStart.X;
            var dy = p.Y - _dragStart.Y;

            // Until the threshold is crossed in either axis, small jitters after a click leave the
            // control in place; once crossed, dragging stays on until release.
            if (!_isDragging)
            {
                if (Math.Abs(dx) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(dy) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                _isDragging = true;
            }

            double newLeft, newTop;

            if (_dragCanvas != null)
            {
                // Canvas path: position follows the pointer minus the grab offset, floored at 0
                // and capped so the right and bottom edges stay inside the canvas. Example: canvas
                // width 300, Width 50, pointer X 320 and offset 10 give 310, capped to 300 − 50 =
                // 250.
                var cp = e.GetPosition(_dragCanvas);
                newLeft = cp.X - _clickOffset.X;
                newTop = cp.Y - _clickOffset.Y;

                newLeft = Math.Max(0, newLeft);
                newTop = Math.Max(0, newTop);

                // An explicit positive Width or Height wins over the laid-out size; a zero or
                // infinite result skips the cap, and a control larger than the canvas is pinned at
                // 0.
                double cw = !double.IsNaN(_dragCanvas.Width) && _dragCanvas.Width > 0 ? _dragCanvas.Width : _dragCanvas.ActualWidth;
                double ch = !double.IsNaN(_dragCanvas.Height) && _dragCanvas.Height > 0 ? _dragCanvas.Height : _dragCanvas.ActualHeight;

                if (cw > 0 && !double.IsInfinity(cw))
                    newLeft = Math.Min(Math.Max(0, cw - Width), newLeft);

                if (ch > 0 && !double.IsInfinity(ch))
                    newTop = Math.Min(Math.Max(0, ch - Height), newTop);
            }
            else
            {
                // Non-canvas path: start position plus pointer delta, floored at 0; for example
                // start 20 and delta −35 give 0.
                newLeft = Math.Max(0, _startLeft + dx);
                newTop = Math.Max(0, _startTop + dy);
            }

            Canvas.SetLeft(this, newLeft);
            Canvas.SetTop(this, newTop);
            // Fires on every accepted move with the new left and top in device-independent pixels.
            PositionChanged?.Invoke(this, (newLeft, newTop));
            e.Handled = true;
        }

        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_draggingEnabled) return;
            if (_isMouseDown)
            {
                _dragSurface = null;
                // Only a real drag marks the button-up handled, so a plain click still reaches
                // other handlers.
                if (_isDragging) { _isDragging = false; e.Handled = true; }
                _isMouseDown = false;
                _isDragging = false;
                _dragCanvas = null;
                ReleaseMouseCapture();
            }
            
        }

        // 親 Canvas を探して最も近い Canvas を返す、見つからなければ親を返す
        private UIElement FindDragSurface()
        {
            // The walk starts at this control, which is not a Canvas, so the first match is the
            // nearest Canvas ancestor; with none the logical parent is used, and a null result
            // makes callers use this control itself.
            DependencyObject cur = this;
            while (cur != null)
            {
                if (cur is Canvas c) return c;
                cur = VisualTreeHelper.GetParent(cur);
            }
            return Parent as UIElement;
        }

        protected void RaiseSelected() => Selected?.Invoke(this, EventArgs.Empty);
        protected void RaiseUnselected() => Unselected?.Invoke(this, EventArgs.Empty);
        
        /// <summary>
        /// Defaults for derived classes that don't override them: no selection visual, empty text,
        /// text ignored, and no data binding.
        /// </summary>
        public virtual void ClearSelectionVisual() { }
        public virtual string GetContentText() => "";
        public virtual void SetContentText(string text) { }

        public virtual bool SupportsDataBinding => false;

        // データ適用：テキスト系は string に ToString() して流し込む
        public virtual void ApplyDataValue(string value) { }

        // データ割り当てを解除したら「デザイン時のラベルテキスト」に戻す
        public virtual void ResetToDesignContent() { }


        
        //順序変更
        private Panel FindHostPanel()
        {
            // 直親が Panel なら最短
            if (Parent is Panel p) return p;

            // そうでなければ上流を辿って探す（保険）
            DependencyObject cur = this;
            // Returns null when no Panel encloses the control, which makes BringToFront and
            // SendToBack return without raising OrderChanged.
            while (cur != null)
            {
                if (cur is Panel panel) return panel;
                cur = VisualTreeHelper.GetParent(cur);
            }
            return null;
        }

        public int GetZ() => Panel.GetZIndex(this);

        public void BringToFront()
        {
            var host = FindHostPanel();
            if (host == null) return;

            // The maximum covers every child of the host, this control included, so a control
            // already on top still moves up by one. Example: Z values 0, 3, 5 give 6; an empty
            // child list gives 1.
            int maxZ = host.Children.OfType<UIElement>()
                .Select(Panel.GetZIndex)
                .DefaultIfEmpty(0)
                .Max();

            Panel.SetZIndex(this, maxZ + 1);
            OrderChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SendToBack()
        {
            var host = FindHostPanel();
            if (host == null) return;

            // Mirror of BringToFront: Z values 0, 3, 5 give −1, and an empty list gives −1.
            int minZ = host.Children.OfType<UIElement>()
                .Select(Panel.GetZIndex)
                .DefaultIfEmpty(0)
                .Min();

            Panel.SetZIndex(this, minZ - 1);
            OrderChanged?.Invoke(this, EventArgs.Empty);
        }

        public void BringForward()
        {
            // Steps by one without looking at siblings or a host, so passing a neighbour whose Z
            // is several higher takes several calls; OrderChanged fires each time.
            Panel.SetZIndex(this, Panel.GetZIndex(this) + 1);
            OrderChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SendBackward()
        {
            Panel.SetZIndex(this, Panel.GetZIndex(this) - 1);
            OrderChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Built only when no ContextMenu exists at that point in the constructor; each item raises
        /// Selected first, so listeners update the selection before the Z change and its
        /// OrderChanged.
        /// </summary>
        private ContextMenu BuildDefaultContextMenu()
        {
            var menu = new ContextMenu();

            var itemFront = new MenuItem { Header = "Bring to Front" };
            itemFront.Click += (_, __) =>
            {
                RaiseSelected();
                BringToFront();
            };

            var itemBack = new MenuItem { Header = "Send to Back" };
            itemBack.Click += (_, __) =>
            {
                RaiseSelected();
                SendToBack();
            };

            var itemFwd = new MenuItem { Header = "Bring Forward" };
            itemFwd.Click += (_, __) =>
            {
                RaiseSelected();
                BringForward();
            };

            var itemBwd = new MenuItem { Header = "Send Backward" };
            itemBwd.Click += (_, __) =>
            {
                RaiseSelected();
                SendBackward();
            };

            menu.Items.Add(itemFront);
            menu.Items.Add(itemFwd);
            menu.Items.Add(new Separator());
            menu.Items.Add(itemBwd);
            menu.Items.Add(itemBack);

            return menu;
        }

        /// <summary>
        /// The derived classes shown divide pixel values by mmToPx when saving and multiply when
        /// restoring.
        /// </summary>
        public abstract LabelObject ToLabelObject(double mmToPx);
        public abstract void FromLabelObject(LabelObject obj, double mmToPx);
    }
}
