/*
 * Shows a single line of text as a draggable label item that can be turned to read vertically in
 * either direction. The inner TextBlock never wraps, and turning is done with a ±90° layout
 * transform on it. FitOneLineMinimum keeps the outer box at least as large as one measured line of
 * text, with the sides swapped when vertical, and it runs after each change to text, font or
 * orientation. The saved design text is separate from the displayed text, which data binding can
 * replace. Changing orientation swaps the box's width and height and keeps its centre. Saving and
 * loading convert between pixels and millimetres with mmToPx.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneVan.Models;

namespace TelneVan.Controls
{
    public class DraggableText : DraggableControl
    {
        /// <summary>
        /// This mirrors _tb.TextAlignment so the TextAlign getter does not read back from the
        /// TextBlock.
        /// </summary>
        private TextAlignment _textAlign = TextAlignment.Left;
        /// <summary>
        /// SetOrientationCore compares a new mode against this value to decide whether to swap the
        /// sides and move the box.
        /// </summary>
        private TextOrientationMode _orientation = TextOrientationMode.Horizontal;

        private readonly TextBlock _tb = new TextBlock
        {
            Text = "Text",
            FontSize = 14,
            Foreground = Brushes.Black,
            FontFamily = new FontFamily("Segoe UI"),
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Left
        };

        /// <summary>
        /// The design text is what gets saved, while _tb.Text may hold a data value from
        /// ApplyDataValue.
        /// </summary>
        private string _designText = "Text";

        /// <summary>
        /// AngleFromMode maps these modes to 0, -90 and 90 degrees.
        /// </summary>
        public enum TextOrientationMode
        {
            Horizontal = 0,
            VerticalAntiClockwise = 1,
            VerticalClockwise = 2
        }

        public DraggableText()
        {
            // An unset or zero size starts at 150 by 40. The fit that follows can only make the
            // box larger if one line of text needs more room.
            Loaded += (_, __) =>
            {
                if (double.IsNaN(Width) || Width <= 0) Width = 150;
                if (double.IsNaN(Height) || Height <= 0) Height = 40;

                ApplyNoWrapAlways();
                ApplyOrientationTransformOnly();
                FitOneLineMinimum();
            };
        }

        protected override FrameworkElement CreateInner() => _tb;

        /// <summary>
        /// A NaN width with no maximum lets the TextBlock take the natural width of its text, while
        /// the outer box's size comes from FitOneLineMinimum.
        /// </summary>
        private void ApplyNoWrapAlways()
        {
            _tb.TextWrapping = TextWrapping.NoWrap;
            _tb.Width = double.NaN;               // deixa o TextBlock medir
            _tb.MaxWidth = double.PositiveInfinity;
        }

        public override bool SupportsDataBinding => true;

        // ---------------- Content ----------------
        public override string GetContentText() => _designText;

        /// <summary>
        /// Null becomes an empty string. The box then grows to fit the new text if needed, but it
        /// never shrinks here.
        /// </summary>
        public override void SetContentText(string text)
        {
            _designText = text ?? "";
            _tb.Text = _designText;
            ApplyNoWrapAlways();
            FitOneLineMinimum();
            InvalidateMeasure();
            InvalidateArrange();
        }

        public override void ApplyDataValue(string value)
        {
            // Null or empty data falls back to the design text, and _designText is left unchanged,
            // so saving still stores the design text.
            _tb.Text = string.IsNullOrEmpty(value) ? _designText : value;
            ApplyNoWrapAlways();
            FitOneLineMinimum();
            InvalidateMeasure();
            InvalidateArrange();
        }

        public override void ResetToDesignContent()
        {
            _tb.Text = _designText;
            ApplyNoWrapAlways();
            FitOneLineMinimum();
            InvalidateMeasure();
            InvalidateArrange();
        }

        // ---------------- Font ----------------
        public double GetFontSize() => _tb.FontSize;
        /// <summary>
        /// Sizes of zero or less are ignored. A refit follows because the height of one line
        /// depends on the font size.
        /// </summary>
        public void SetFontSize(double size)
        {
            if (size <= 0) return;
            _tb.FontSize = size;
            FitOneLineMinimum();
            InvalidateMeasure();
            InvalidateArrange();
        }

        public string GetFontFamily() => _tb.FontFamily.Source;
        public void SetFontFamily(string family)
        {
            if (string.IsNullOrWhiteSpace(family)) return;
            _tb.FontFamily = new FontFamily(family);
            FitOneLineMinimum();
            InvalidateMeasure();
            InvalidateArrange();
        }

        public bool IsBold() => _tb.FontWeight == FontWeights.Bold;
        public void SetBold(bool bold)
        {
            _tb.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
            FitOneLineMinimum();
            InvalidateMeasure();
            InvalidateArrange();
        }

        // ---------------- Alignment ----------------
        public TextAlignment TextAlign
        {
            get => _textAlign;
            // Alignment does not change the size of one line, so no refit is done here.
            // FromLabelObject also uses this setter.
            set
            {
                _textAlign = value;
                _tb.TextAlignment = value;
                InvalidateMeasure();
                InvalidateArrange();
            }
        }

        // ---------------- Orientation / angle ----------------
        public TextOrientationMode GetOrientation() => _orientation;

        /// <summary>
        /// Only exactly 90 and -90 give a vertical mode; any other value, such as 180 or 270, makes
        /// the text horizontal.
        /// </summary>
        public int TextOrientationAngle
        {
            get => AngleFromMode(_orientation);
            set
            {
                SetOrientationCore(ModeFromAngle(value), swapWH: true, keepCenter: true);
            }
        }

        public void SetOrientation(TextOrientationMode mode)
            => SetOrientationCore(mode, swapWH: true, keepCenter: true);

        /// <summary>
        /// When the mode does not change, it only applies the rules again and skips the swap and
        /// move, so repeated calls do not flip the box back and forth. Otherwise it records the
        /// centre, swaps the sides when going between horizontal and vertical, applies the
        /// transform, fits, and then centres the box again.
        /// </summary>
        private void SetOrientationCore(TextOrientationMode mode, bool swapWH, bool keepCenter)
        {
            if (_orientation == mode)
            {
                ApplyNoWrapAlways();
                ApplyOrientationTransformOnly();
                FitOneLineMinimum();
                return;
            }

            // 1) centro atual (pelo retângulo atual)
            double leftOld = GetLeftSafe();
            double topOld = GetTopSafe();
            double wOld = GetEffectiveWidth();
            double hOld = GetEffectiveHeight();
            double cx = leftOld + (wOld / 2.0);
            double cy = topOld + (hOld / 2.0);

            // 2) define novo width/height do container, trocando se vertical/horizontal mudou
            bool wasVert = IsVertical(_orientation);
            bool nowVert = IsVertical(mode);

            double newW = wOld;
            double newH = hOld;

            // Example: a horizontal box at left 10, top 20, size 150 by 40 has its centre at 85,
            // 40. Turning it clockwise makes it 40 by 150 at left 65, top -35. Going from
            // clockwise to anticlockwise swaps nothing.
            if (swapWH && wasVert != nowVert)
            {
                newW = hOld;
                newH = wOld;
            }

            _orientation = mode;
            Width = Math.Max(1, newW);
            Height = Math.Max(1, newH);

            // 3) aplica regras e transform (sem tocar em Left/Top aqui)
            ApplyNoWrapAlways();
            ApplyOrientationTransformOnly();
            // Fitting after the swap makes the minimum follow the new orientation. The centring
            // below reads the size after fitting, so any growth is split evenly on both sides.
            FitOneLineMinimum();

            // 4) mantém o centro
            if (keepCenter)
            {
                double wNow = GetEffectiveWidth();
                double hNow = GetEffectiveHeight();
                Canvas.SetLeft(this, cx - (wNow / 2.0));
                Canvas.SetTop(this, cy - (hNow / 2.0));
            }

            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// A LayoutTransform is used so the TextBlock's layout size takes the rotation into
        /// account.
        /// </summary>
        private void ApplyOrientationTransformOnly()
        {
            _tb.LayoutTransform = _orientation switch
            {
                TextOrientationMode.VerticalAntiClockwise => new RotateTransform(-90),
                TextOrientationMode.VerticalClockwise => new RotateTransform(90),
                _ => Transform.Identity
            };
        }

        // ---------------- Autosize (mínimo = 1 linha, altura segue fonte/1 linha) ----------------
        private void FitOneLineMinimum()
        {
            // Measures one line, swaps the sides for vertical text, gives an unset side the
            // minimum and only ever grows a side that is set. Example: text measuring 60 by 21,
            // shown vertically, needs 21 by 60, so a 150 by 40 box becomes 150 by 60.
            var oneLine = MeasureOneLine(_tb.Text ?? "");

            double minW = Math.Max(1, oneLine.Width);
            double minH = Math.Max(1, oneLine.Height);

            // bounding "vertical" = dimensões invertidas
            if (IsVertical(_orientation))
            {
                (minW, minH) = (minH, minW);
            }

            // mínimo sempre existe (1 linha / não trunca)
            if (double.IsNaN(Width) || Width <= 0) Width = minW;
            if (double.IsNaN(Height) || Height <= 0) Height = minH;

            Width = Math.Max(Width, minW);
            Height = Math.Max(Height, minH);
        }

        private Size MeasureOneLine(string text)
        {
            // PixelsPerDip from the control's DPI makes the measured text match what the TextBlock
            // renders.
            var dpi = VisualTreeHelper.GetDpi(this);

            var typeface = new Typeface(
                _tb.FontFamily,
                _tb.FontStyle,
                _tb.FontWeight,
                _tb.FontStretch);

            // Empty text is measured as one space so the height is still that of one line. The
            // very large MaxTextWidth keeps the measured text from breaking onto several lines.
            var ft = new FormattedText(
                string.IsNullOrEmpty(text) ? " " : text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                _tb.FontSize,
                Brushes.Black,
                dpi.PixelsPerDip)
            {
                MaxTextWidth = 100000
            };

            // Trailing spaces count toward the width. Two px of padding is added and the result is
            // rounded up, so 57.3 becomes 60.
            double w = ft.WidthIncludingTrailingWhitespace + 2;
            double h = ft.Height + 2;

            return new Size(Math.Ceiling(w), Math.Ceiling(h));
        }

        // ---------------- Helpers ----------------
        private static bool IsVertical(TextOrientationMode mode)
            => mode == TextOrientationMode.VerticalAntiClockwise || mode == TextOrientationMode.VerticalClockwise;

        private static int AngleFromMode(TextOrientationMode mode)
            => mode switch
            {
                TextOrientationMode.VerticalAntiClockwise => -90,
                TextOrientationMode.VerticalClockwise => 90,
                _ => 0
            };

        private static TextOrientationMode ModeFromAngle(int angle)
            => angle switch
            {
                90 => TextOrientationMode.VerticalClockwise,
                -90 => TextOrientationMode.VerticalAntiClockwise,
                _ => TextOrientationMode.Horizontal
            };

        /// <summary>
        /// Canvas.GetLeft returns NaN when no Left is set, and 0 is used instead.
        /// </summary>
        private double GetLeftSafe()
        {
            double l = Canvas.GetLeft(this);
            return (double.IsNaN(l) || double.IsInfinity(l)) ? 0 : l;
        }
        private double GetTopSafe()
        {
            double t = Canvas.GetTop(this);
            return (double.IsNaN(t) || double.IsInfinity(t)) ? 0 : t;
        }

        /// <summary>
        /// Uses the explicit Width if it is positive, otherwise the laid-out width, and otherwise 1
        /// so the centre and size maths never use NaN.
        /// </summary>
        private double GetEffectiveWidth()
        {
            if (!double.IsNaN(Width) && Width > 0) return Width;
            if (ActualWidth > 0) return ActualWidth;
            return 1;
        }
        private double GetEffectiveHeight()
        {
            if (!double.IsNaN(Height) && Height > 0) return Height;
            if (ActualHeight > 0) return ActualHeight;
            return 1;
        }

        // ---------------- Serialized ----------------
        public override LabelObject ToLabelObject(double mmToPx)
        {
            // FontSize is cut to an int, so 14.7 is saved as 14. Both the angle and the vertical
            // flag are written.
            return new LabelObject
            {
                Type = "Text",

                X = GetLeftSafe() / mmToPx,
                Y = GetTopSafe() / mmToPx,
                Width = GetEffectiveWidth() / mmToPx,
                Height = GetEffectiveHeight() / mmToPx,
                Rotation = Rotation,
                ZIndex = Canvas.GetZIndex(this),

                Content = _designText,
                Font = _tb.FontFamily.Source,
                FontSize = (int)_tb.FontSize,
                Bold = (_tb.FontWeight == FontWeights.Bold),

                TextOrientationAngle = AngleFromMode(_orientation),
                IsVertical = IsVertical(_orientation),
                Name = DisplayName,
                DataField = DataField,
                TextAlign = _tb.TextAlignment.ToString(),
                AutoSize = null
            };
        }

        public override void FromLabelObject(LabelObject obj, double mmToPx)
        {
            // The size, font and text are set before fitting so the minimum uses the loaded font.
            // The orientation is assigned directly rather than through SetOrientationCore, so the
            // saved width and height are neither swapped nor moved.
            Width = Math.Max(1, obj.Width * mmToPx);
            Height = Math.Max(1, obj.Height * mmToPx);

            Canvas.SetLeft(this, obj.X * mmToPx);
            Canvas.SetTop(this, obj.Y * mmToPx);

            Rotation = obj.Rotation;
            Canvas.SetZIndex(this, obj.ZIndex);

            _designText = obj.Content ?? "Text";
            _tb.Text = _designText;

            // A font size of zero or less loads as 14.
            _tb.FontSize = obj.FontSize > 0 ? obj.FontSize : 14;
            _tb.FontWeight = obj.Bold ? FontWeights.Bold : FontWeights.Normal;

            if (!string.IsNullOrWhiteSpace(obj.Font))
                _tb.FontFamily = new FontFamily(obj.Font);

            // Parsing ignores case, and a missing or unknown alignment falls back to Left.
            if (!string.IsNullOrWhiteSpace(obj.TextAlign) &&
                Enum.TryParse<TextAlignment>(obj.TextAlign, true, out var ta))
            {
                TextAlign = ta;
            }
            else
            {
                TextAlign = TextAlignment.Left;
            }

            // orientation: preferir angle; fallback isVertical
            _orientation = ParseOrientation(obj);

            ApplyNoWrapAlways();
            ApplyOrientationTransformOnly();
            FitOneLineMinimum();

            if (!string.IsNullOrWhiteSpace(obj.Name))
                DisplayName = obj.Name!;

            DataField = obj.DataField;

            InvalidateMeasure();
            InvalidateArrange();
        }

        /// <summary>
        /// When an angle is stored it decides the mode alone, even if IsVertical is also true. A
        /// vertical flag without an angle means anticlockwise.
        /// </summary>
        private TextOrientationMode ParseOrientation(LabelObject obj)
        {
            if (obj.TextOrientationAngle.HasValue)
                return ModeFromAngle(obj.TextOrientationAngle.Value);

            if (obj.IsVertical)
                return TextOrientationMode.VerticalAntiClockwise;

            return TextOrientationMode.Horizontal;
        }
    }
}
