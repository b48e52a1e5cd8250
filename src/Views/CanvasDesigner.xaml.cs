/*
 * Runs a label design surface: elements are placed, selected, nudged, reordered and removed on
 * CanvasRoot, the grid and guides are drawn into GuideLayer, and the whole surface converts to and
 * from a LabelRecipe. Mouse input enters through the preview left-button handler, which does one
 * of three things: it places an armed element type, starts a marquee band, or finds the element
 * under the pointer and updates the selection. Every selection change goes through SetSelection,
 * which owns _selection and _primary, rebuilds the adorner marks and raises SelectionChanged.
 * ApplyTool pushes the tool state onto each element's DraggingEnabled, so it has to run again
 * after elements are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TelneVan.Adorners;
using TelneVan.Controls;
using TelneVan.Models;

namespace TelneVan.Views
{
    /// <summary>
    /// The label surface: CanvasRoot holds the elements and is what gets printed; the grid, guides
    /// and rubber band sit in layers beside it, and selection marks are adorners.
    /// </summary>
    public partial class CanvasDesigner : UserControl
    {
        /// <summary>
        /// Only Move lets elements drag (see ApplyTool); Select only picks elements, and Marquee
        /// draws a band that selects everything it touches.
        /// </summary>
        private enum Tool { Select, Move, Marquee }

        /// <summary>
        /// Pixels per millimetre at 96 dpi.
        /// </summary>
        public const double MmToPx = 96.0 / 25.4;

        /// <summary>
        /// Move is the default, so elements can be dragged until another tool is picked.
        /// </summary>
        private Tool _tool = Tool.Move;
        /// <summary>
        /// Holds the element type that the next left click will place. While it is set, it
        /// overrides _tool: nothing drags and the cursor is a cross. Placing clears it, and so does
        /// picking any tool.
        /// </summary>
        private string? _armedType;
        /// <summary>
        /// Holds the marquee anchor in CanvasRoot coordinates. It is non-null only between the
        /// marquee mouse-down and mouse-up, which is how MouseMove knows a band drag is under way.
        /// </summary>
        private Point? _bandStart;
        private bool _handlesOn = true;
        private bool _gridOn;
        private double _gridSpacingMm = 5;
        /// <summary>
        /// The sizes are kept in millimetres so BuildRecipe writes back the values it was given
        /// rather than values converted back from pixels.
        /// </summary>
        private double _widthMm, _heightMm;
        private string? _documentPath;
        /// <summary>
        /// SetSelection replaces this list wholesale and never edits it in place; its first entry
        /// becomes the primary when no primary is kept.
        /// </summary>
        private List<DraggableControl> _selection = new();
        /// <summary>
        /// After SetSelection, this is either null or a member of _selection.
        /// </summary>
        private DraggableControl? _primary;
        /// <summary>
        /// Each point draws one full-height and one full-width guide line. Points are added by
        /// double-clicking empty canvas, and Clear keeps them.
        /// </summary>
        private readonly List<Point> _guides = new();

        public event EventHandler<double>? ZoomChanged;
        public event EventHandler? ControlsChanged;
        public event EventHandler<DraggableControl?>? SelectionChanged;
        /// <summary>
        /// Reports the primary element's Canvas.Left and Canvas.Top in pixels, never its size.
        /// </summary>
        public event EventHandler<(double X, double Y)>? SelectedPositionChanged;

        public CanvasDesigner()
        {
            InitializeComponent();
        }

        public DraggableControl? PrimarySelection => _primary;

        // ---------------- Size, grid, zoom ----------------
        public void SetLabelSize(double widthMm, double heightMm)
        {
            _widthMm = widthMm;
            _heightMm = heightMm;
            // For example, SetLabelSize(100, 50) gives a canvas of about 377.95 × 188.98 px,
            // because 100 × 96 / 25.4 ≈ 377.95.
            CanvasRoot.Width = widthMm * MmToPx;
            CanvasRoot.Height = heightMm * MmToPx;
            // The grid and guide lines span the full canvas width and height, so they must be
            // rebuilt whenever the size changes.
            RedrawGuideLayer();
        }

        public void ApplyGrid(bool on, double spacingMm)
        {
            _gridOn = on;
            _gridSpacingMm = spacingMm;
            RedrawGuideLayer();
        }

        public void SetZoom(double factor)
        {
            // Clamps the factor to the range 0.1–4.0: 5.0 becomes 4.0 and 0.05 becomes 0.1.
            // ZoomChanged reports the clamped value.
            factor = Math.Max(0.1, Math.Min(4.0, factor));
            ZoomScale.ScaleX = factor;
            ZoomScale.ScaleY = factor;
            ZoomChanged?.Invoke(this, factor);
        }

        // ---------------- Tools ----------------
        public void ArmText() => Arm("Text");
        /// <summary>
        /// These strings are the keys that CreateControl and Place switch on, and they are also the
        /// Type values that recipes store.
        /// </summary>
        public void ArmBarcode() => Arm("Barcode");
        public void ArmQr() => Arm("QrCode");
        public void ArmImage() => Arm("Image");
        public void ArmRect() => Arm("Rectangle");
        public void ArmEllipse() => Arm("Ellipse");
        public void ArmLine() => Arm("Line");

        /// <summary>
        /// Picking a tool also drops any pending placement.
        /// </summary>
        public void ArmSelect() => SetTool(Tool.Select);
        public void ArmMove() => SetTool(Tool.Move);
        public void ArmMarquee() => SetTool(Tool.Marquee);

        private void SetTool(Tool tool)
        {
            _tool = tool;
            _armedType = null;
            ApplyTool();
        }

        /// <summary>
        /// While a placement is armed no element drags, so the placing click moves nothing.
        /// </summary>
        private void Arm(string type)
        {
            // Leaves _tool unchanged, so the previous tool is back in force once the placement is
            // made.
            _armedType = type;
            ApplyTool();
        }

        private void ApplyTool()
        {
            CanvasRoot.Cursor = _armedType != null ? Cursors.Cross : null;
            // Only elements present now are updated; an element added later gets the right state
            // only when ApplyTool runs again.
            foreach (var c in GetControls())
                c.DraggingEnabled = _tool == Tool.Move && _armedType == null;
        }

        /// <summary>
        /// Returns null for an unknown type name, and LoadRecipe relies on that to skip such
        /// objects.
        /// </summary>
        private static DraggableControl? CreateControl(string type) => type switch
        {
            "Text" => new DraggableText(),
            "Barcode" => new DraggableBarcode(),
            "QrCode" => new DraggableQrCode(),
            "Image" => new DraggableImage(),
            "Line" => new DraggableLine(),
            "Rectangle" => new DraggableRectangle(),
            "Ellipse" => new DraggableEllipse(),
            _ => null
        };

        private void Place(string type, Point at)
        {
            // The type always comes from one of the Arm methods here, so it is one of the known
            // keys.
            var c = CreateControl(type)!;
            (c.Width, c.Height) = type switch
            {
                "Text" => (150.0, 40.0),
                "Barcode" => (200.0, 60.0),
                "Line" => (150.0, 2.0),
                "QrCode" or "Image" => (120.0, 120.0),
                _ => (120.0, 80.0)
            };
            // The click point becomes the element's top-left corner.
            Canvas.SetLeft(c, at.X);
            Canvas.SetTop(c, at.Y);
            // NextName uses the lowest free number: with "Text 1" and "Text 3" present, a new text
            // element is named "Text 2".
            c.DisplayName = NextName(type);
            // Set before the element is added, so an image can resolve relative paths against the
            // document's folder; the folder is null while no document path is set.
            if (c is DraggableImage image)
                image.DocumentFolder = DocumentFolder;

            AddControl(c);
            // Disarming and then reapplying the tool lets the next click select again and turns
            // dragging back on, including for the element just added.
            _armedType = null;
            ApplyTool();
            // Raises OrderChanged, and so ControlsChanged, before the new element is selected.
            c.BringToFront();
            SelectControlExclusive(c);
        }

        private string NextName(string type)
        {
            // The comparison ignores case, so a name of "text 1" also blocks "Text 1".
            var names = new HashSet<string>(GetControls().Select(c => c.DisplayName), StringComparer.OrdinalIgnoreCase);
            int n = 1;
            while (names.Contains($"{type} {n}")) n++;
            return $"{type} {n}";
        }

        private void AddControl(DraggableControl c)
        {
            // Skipped when the element is already primary, so a multi-selection that it leads is
            // not collapsed to a single element.
            c.Selected += (_, __) => { if (_primary != c) SelectControlExclusive(c); };
            // Only the primary element's moves are reported.
            c.PositionChanged += (_, pos) => { if (c == _primary) SelectedPositionChanged?.Invoke(this, (pos.x, pos.y)); };
            // A z-order change reorders the list that GetControls returns, so it is reported as
            // ControlsChanged.
            c.OrderChanged += (_, __) => ControlsChanged?.Invoke(this, EventArgs.Empty);
            CanvasRoot.Children.Add(c);
        }

        // ---------------- Mouse ----------------
        /// <summary>
        /// A left click never raises DraggableControl.Selected, so the element under the pointer is
        /// found here; this preview runs before the element's own drag handler.
        /// </summary>
        private void CanvasRoot_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = e.GetPosition(CanvasRoot);
            if (_armedType != null)
            {
                // Marking the event handled keeps the element's drag handler from ever seeing the
                // placing click.
                Place(_armedType, p);
                e.Handled = true;
                return;
            }

            if (_tool == Tool.Marquee)
            {
                _bandStart = p;
                SetBand(new Rect(p, p));
                RubberBand.Visibility = Visibility.Visible;
                // Capturing the mouse keeps MouseMove and button-up arriving even when the pointer
                // leaves the canvas mid-drag.
                CanvasRoot.CaptureMouse();
                e.Handled = true;
                return;
            }

            // OriginalSource can be a part nested deep inside an element, so FindControl climbs up
            // from it.
            var hit = FindControl(e.OriginalSource as DependencyObject);
            if (hit == null)
            {
                // A click on empty canvas always clears the selection. A double-click also adds a
                // guide cross at that point; the first click of the pair has already cleared the
                // selection.
                ClearSelection();
                if (e.ClickCount == 2)
                {
                    _guides.Add(p);
                    RedrawGuideLayer();
                }
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl-click toggles the element's membership. Removing an element keeps the
                // current primary, or falls back to the first element if the removed one was
                // primary; adding makes the clicked element the primary.
                bool selected = _selection.Contains(hit);
                SetSelection(selected ? _selection.Where(c => c != hit) : _selection.Append(hit), selected ? _primary : hit);
            }
            else
            {
                SelectControlExclusive(hit);
            }
        }

        private void CanvasRoot_MouseMove(object sender, MouseEventArgs e)
        {
            // Does anything only while a marquee drag is under way.
            if (_bandStart is Point start)
                SetBand(new Rect(start, e.GetPosition(CanvasRoot)));
        }

        private void CanvasRoot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignores button-ups that did not start with a marquee press.
            if (_bandStart is not Point start) return;
            // Rect built from two points normalises the corners, so dragging up or to the left
            // still gives a positive-size band.
            var band = new Rect(start, e.GetPosition(CanvasRoot));
            _bandStart = null;
            RubberBand.Visibility = Visibility.Collapsed;
            CanvasRoot.ReleaseMouseCapture();
            // Selects every visible element whose box touches the band, even partly. Because the
            // primary is passed as null, the lowest element in z-order becomes the primary.
            SetSelection(GetControls().Where(c => c.IsVisible &&
                new Rect(Canvas.GetLeft(c), Canvas.GetTop(c), c.ActualWidth, c.ActualHeight).IntersectsWith(band)), null);
        }

        private void SetBand(Rect r)
        {
            Canvas.SetLeft(RubberBand, r.X);
            Canvas.SetTop(RubberBand, r.Y);
            RubberBand.Width = r.Width;
            RubberBand.Height = r.Height;
        }

        private DraggableControl? FindControl(DependencyObject? d)
        {
            // The walk stops at CanvasRoot, so a click on empty canvas returns null.
            while (d != null && d != CanvasRoot)
            {
                // The Parent check counts only direct children of CanvasRoot, so the outermost
                // placed element is the one returned.
                if (d is DraggableControl c && c.Parent == CanvasRoot) return c;
                // Content elements that are not Visuals, such as text runs, have no visual parent,
                // so the walk goes through the logical tree for them.
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        // ---------------- Selection ----------------
        public IReadOnlyList<DraggableControl> GetControls() =>
            CanvasRoot.Children.OfType<DraggableControl>().OrderBy(Panel.GetZIndex).ToList();

        public void SelectControlExclusive(DraggableControl c) => SetSelection(new[] { c }, c);

        public void ClearSelection() => SetSelection(Array.Empty<DraggableControl>(), null);

        /// <summary>
        /// Keeps the current primary when there is one.
        /// </summary>
        public void SelectAllControls() => SetSelection(GetControls(), _primary);

        /// <summary>
        /// The primary selection is kept when it stays selected, else it is the first element.
        /// </summary>
        private void SetSelection(IEnumerable<DraggableControl> controls, DraggableControl? primary)
        {
            // Distinct removes the duplicates that Append or a caller could introduce.
            var next = controls.Distinct().ToList();
            // ClearSelectionVisual runs only for elements leaving the selection; RefreshMarks
            // deals with the adorners.
            foreach (var dropped in _selection.Except(next))
                dropped.ClearSelectionVisual();
            _selection = next;
            // Example: with a selection of [A, B] and primary B, removing B gives [A] with primary
            // A.
            _primary = primary != null && next.Contains(primary) ? primary : next.FirstOrDefault();
            RefreshMarks();
            // Raised on every call, even when nothing changed.
            SelectionChanged?.Invoke(this, _primary);
        }

        /// <summary>
        /// Every selected element gets a dashed mark; the primary one also gets resize handles
        /// while they are on.
        /// </summary>
        private void RefreshMarks()
        {
            // Every element is visited, not just the selected ones, because elements that were
            // dropped also need their old marks removed.
            foreach (var c in GetControls())
            {
                var layer = AdornerLayer.GetAdornerLayer(c);
                // An element with no adorner layer above it, for example one not yet in the visual
                // tree, is skipped, so it gets no marks.
                if (layer == null) continue;
                // All adorners on the element are removed, whatever their kind, before the marks
                // are added again.
                foreach (var adorner in layer.GetAdorners(c) ?? Array.Empty<Adorner>())
                    layer.Remove(adorner);
                if (!_selection.Contains(c)) continue;
                layer.Add(new SelectionMark(c));
                if (_handlesOn && c == _primary)
                    layer.Add(new ResizeAdorner(c));
            }
        }

        public void ToggleTransformHandles()
        {
            _handlesOn = !_handlesOn;
            RefreshMarks();
        }

        public void RemoveControl(DraggableControl c)
        {
            // The element is deselected while it is still on the canvas, so its visual and marks
            // are cleared before it is removed.
            if (_selection.Contains(c))
                SetSelection(_selection.Where(x => x != c), _primary);
            CanvasRoot.Children.Remove(c);
            ControlsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes every element; the label size and the guides stay.
        /// </summary>
        public void Clear()
        {
            // Clearing the selection first resets the selected elements' visuals and raises
            // SelectionChanged with null before the elements are removed.
            ClearSelection();
            CanvasRoot.Children.Clear();
            ControlsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void NudgeSelection(double dx, double dy)
        {
            foreach (var c in _selection)
            {
                // Each axis is clamped at 0 and nothing else: a left of 3 nudged by -5 becomes 0,
                // and there is no bound on the right or bottom.
                Canvas.SetLeft(c, Math.Max(0, Canvas.GetLeft(c) + dx));
                Canvas.SetTop(c, Math.Max(0, Canvas.GetTop(c) + dy));
            }
            if (_primary != null)
                SelectedPositionChanged?.Invoke(this, (Canvas.GetLeft(_primary), Canvas.GetTop(_primary)));
        }

        /// <summary>
        /// Only the primary element changes z-order, even when several elements are selected.
        /// </summary>
        public void BringToFront() => _primary?.BringToFront();

        public void SendToBack() => _primary?.SendToBack();

        public void RefreshSelected()
        {
            if (_primary == null) return;
            // Forces measure, render and layout now, so the adorner update below sees the primary
            // element's new size.
            _primary.InvalidateMeasure();
            _primary.InvalidateVisual();
            _primary.UpdateLayout();
            AdornerLayer.GetAdornerLayer(_primary)?.Update(_primary);
        }

        // ---------------- Grid and guides ----------------
        public void ClearGuides()
        {
            _guides.Clear();
            RedrawGuideLayer();
        }

        private void RedrawGuideLayer()
        {
            double w = CanvasRoot.Width, h = CanvasRoot.Height;
            var grid = new GeometryGroup();
            // The spacing check also stops the loops from never ending when the step is 0. Lines
            // start one step in, so no line is drawn on the 0 edge.
            if (_gridOn && _gridSpacingMm > 0)
            {
                double step = _gridSpacingMm * MmToPx;
                for (double x = step; x < w; x += step) grid.Children.Add(new LineGeometry(new Point(x, 0), new Point(x, h)));
                for (double y = step; y < h; y += step) grid.Children.Add(new LineGeometry(new Point(0, y), new Point(w, y)));
            }
            var guides = new GeometryGroup();
            foreach (var p in _guides)
            {
                guides.Children.Add(new LineGeometry(new Point(p.X, 0), new Point(p.X, h)));
                guides.Children.Add(new LineGeometry(new Point(0, p.Y), new Point(w, p.Y)));
            }
            // The layer is rebuilt from scratch each time. The grid path is added first, so the
            // guides draw on top of it.
            GuideLayer.Children.Clear();
            GuideLayer.Children.Add(new Path { Data = grid, Stroke = Brushes.LightGray, StrokeThickness = 0.5 });
            GuideLayer.Children.Add(new Path { Data = guides, Stroke = Brushes.DeepSkyBlue, StrokeThickness = 0.75, StrokeDashArray = new DoubleCollection { 4, 3 } });
        }

        // ---------------- Documents and data ----------------
        private string? DocumentFolder => string.IsNullOrWhiteSpace(_documentPath) ? null : System.IO.Path.GetDirectoryName(_documentPath);

        public void SetDocumentPath(string path)
        {
            // The folder is read only when an image element is created, so images already on the
            // canvas keep the folder they were given.
            _documentPath = path;
        }

        /// <summary>
        /// Objects are written in z-order, and each element converts its own pixel values with
        /// MmToPx.
        /// </summary>
        public LabelRecipe BuildRecipe() => new LabelRecipe
        {
            Width = _widthMm,
            Height = _heightMm,
            Objects = GetControls().Select(c => c.ToLabelObject(MmToPx)).ToList()
        };

        /// <summary>
        /// Objects of an unknown Type are skipped. Images get the document folder before
        /// FromLabelObject, so their relative paths resolve while they load.
        /// </summary>
        public void LoadRecipe(LabelRecipe recipe)
        {
            // When the recipe has no valid size, the current label size is kept.
            Clear();
            if (recipe.Width > 0 && recipe.Height > 0)
                SetLabelSize(recipe.Width, recipe.Height);

            foreach (var obj in recipe.Objects)
            {
                var c = CreateControl(obj.Type);
                if (c == null) continue;
                // NextName sees only elements already added, so repeated types are numbered 1, 2,
                // 3 in load order.
                c.DisplayName = NextName(obj.Type);
                if (c is DraggableImage image)
                    image.DocumentFolder = DocumentFolder;
                c.FromLabelObject(obj, MmToPx);
                AddControl(c);
            }

            // Gives the newly added elements the DraggingEnabled state that matches the current
            // tool.
            ApplyTool();
            ControlsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// An element whose field is unset or missing from the values shows its design content.
        /// </summary>
        public void ApplyDataRecord(IReadOnlyDictionary<string, string>? values)
        {
            // Passing null for values resets every bindable element to its design content.
            foreach (var c in GetControls().Where(c => c.SupportsDataBinding))
            {
                if (c.DataField != null && values != null && values.TryGetValue(c.DataField, out var value))
                    c.ApplyDataValue(value);
                else
                    c.ResetToDesignContent();
            }
        }

        /// <summary>
        /// Dashed outline around a selected element, drawn in the adorner layer so it never prints.
        /// </summary>
        private sealed class SelectionMark : Adorner
        {
            private static readonly Pen MarkPen = new(Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dash };

            public SelectionMark(UIElement adorned) : base(adorned)
            {
                // Keeps the mark out of hit testing, so clicks reach the element underneath.
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext dc) =>
                dc.DrawRectangle(null, MarkPen, new Rect(AdornedElement.RenderSize));
        }
    }
}
