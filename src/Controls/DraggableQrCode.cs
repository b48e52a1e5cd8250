/*
 * Shows a QR code for a text value as a draggable label item and regenerates the bitmap whenever
 * the control loads, is resized or gets a new value. Two strings drive it: the design value, which
 * is what gets saved, and the shown value, which a bound data value can replace until
 * ResetToDesignContent restores it. Refresh picks a pixel size from the laid-out or requested
 * size, encodes with ZXing into BGRA pixels and puts a frozen bitmap into the inner Image.
 * ToLabelObject and FromLabelObject turn pixel position and size into millimetres and back with
 * mmToPx.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace TelneVan.Controls
{
    public class DraggableQrCode : DraggableControl
    {
        /// <summary>
        /// Fill stretches the generated bitmap to the control's bounds even when the pixel size
        /// chosen by Refresh differs from them.
        /// </summary>
        protected readonly Image _img = new Image
        {
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true
        };

        protected string _value = "HELLO";
        private string _designValue = "HELLO";

        public DraggableQrCode()
        {
            // Before layout, ActualWidth and ActualHeight are zero, so redrawing on Loaded and
            // SizeChanged gives a bitmap that matches the real size.
            Loaded += (_, __) => Refresh();
            SizeChanged += (_, __) => Refresh();
        }

        protected override FrameworkElement CreateInner()
        {
            // At this point the control is usually not laid out yet, so SafeSize falls back to
            // Width or Height, or else to 120.
            Refresh();
            return _img;
        }

        /// <summary>
        /// Takes primary if it is a positive number, otherwise fallback, otherwise the default,
        /// then limits the result to 16 to 1024 and rounds it. Examples: (0, NaN) gives 120, (2000,
        /// 50) gives 1024, and (15.4, 0) gives 16.
        /// </summary>
        protected static int SafeSize(double primary, double fallback, int @default = 120)
        {
            double size = !double.IsNaN(primary) && primary > 0 ? primary
                : !double.IsNaN(fallback) && fallback > 0 ? fallback
                : @default;
            size = Math.Max(16, Math.Min(1024, size));
            return (int)Math.Round(size);
        }

        protected virtual void Refresh()
        {
            int targetW = SafeSize(ActualWidth, Width, 120);
            int targetH = SafeSize(ActualHeight, Height, 120);

            var options = new EncodingOptions
            {
                Width = targetW,
                Height = targetH,
                Margin = 0
            };

            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = options
            };

            // A blank value is encoded as a single space so the writer always gets input.
            var text = string.IsNullOrWhiteSpace(_value) ? " " : _value;

            PixelData px;
            try
            {
                px = writer.Write(text);
            }
            catch
            {
                // If the first encode throws, it is retried once with each side limited to 64 to
                // 256 px; an exception from the retry propagates.
                options.Width = Math.Max(64, Math.Min(256, options.Width));
                options.Height = Math.Max(64, Math.Min(256, options.Height));
                px = writer.Write(text);
            }

            // Bgra32 uses four bytes per pixel, so the stride is width times 4; checked turns an
            // overflowing stride into an exception.
            var bmp = BitmapSource.Create(
                px.Width,
                px.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                px.Pixels,
                checked(px.Width * 4));

            // Freezing makes the bitmap read-only before it is assigned as the image source.
            bmp.Freeze();
            _img.Source = bmp;
        }

        public override string GetContentText() => _designValue;

        public override void SetContentText(string text)
        {
            // A blank entry keeps the previous design value, and the shown value is reset to it as
            // well.
            var next = string.IsNullOrWhiteSpace(text) ? _designValue : text;
            _designValue = next;
            _value = next;
            Refresh();
        }

        public override bool SupportsDataBinding => true;

        public override void ApplyDataValue(string value)
        {
            // Only null or empty input falls back to the design value; a whitespace-only data
            // value is shown as it is and is later encoded as a space.
            _value = string.IsNullOrEmpty(value) ? _designValue : value;
            Refresh();
        }

        public override void ResetToDesignContent()
        {
            _value = _designValue;
            Refresh();
        }

        /// <summary>
        /// Positions and sizes are divided by mmToPx to give millimetres, and Content is the design
        /// value, so a bound data value is never saved.
        /// </summary>
        public override TelneVan.Models.LabelObject ToLabelObject(double mmToPx)
        {
            return new TelneVan.Models.LabelObject
            {
                Type = "QrCode",
                Name = DisplayName,
                X = Canvas.GetLeft(this) / mmToPx,
                Y = Canvas.GetTop(this) / mmToPx,
                Width = Width / mmToPx,
                Height = Height / mmToPx,
                Rotation = Rotation,
                ZIndex = Canvas.GetZIndex(this),
                Content = _designValue,
                DataField = DataField
            };
        }

        public override void FromLabelObject(TelneVan.Models.LabelObject obj, double mmToPx)
        {
            // A loaded size is kept at no less than 16 px on each side.
            Width = Math.Max(16, obj.Width * mmToPx);
            Height = Math.Max(16, obj.Height * mmToPx);

            Canvas.SetLeft(this, obj.X * mmToPx);
            Canvas.SetTop(this, obj.Y * mmToPx);

            Rotation = obj.Rotation;
            Canvas.SetZIndex(this, obj.ZIndex);

            if (!string.IsNullOrWhiteSpace(obj.Name))
                DisplayName = obj.Name!;

            // Blank saved content keeps the current design value, and the line below then resets
            // the shown value to it.
            if (!string.IsNullOrWhiteSpace(obj.Content))
                _designValue = obj.Content!;

            _value = _designValue;
            DataField = obj.DataField;

            Refresh();
        }
    }
}
