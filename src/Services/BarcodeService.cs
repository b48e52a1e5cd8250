/*
 * Renders text as a Code 128 barcode into a frozen WPF bitmap with a transparent background. ZXing
 * produces BGRA pixel data, which is copied, given an alpha value per pixel and wrapped in a
 * BitmapSource.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace TelneVan.Services
{
    public static class BarcodeService
    {
        public static ImageSource GenerateBarcode(string text, int width, int height)
        {
            // Null or empty text is encoded as a single space, because the writer rejects empty
            // contents.
            if (string.IsNullOrEmpty(text))
                text = " ";

            // Sizes are raised to at least 120 by 40 pixels, so a width of 80 and a height of 30
            // give 120 by 40.
            int w = Math.Max(120, width);
            int h = Math.Max(40, height);

            // PureBarcode leaves out the human-readable text under the bars, and the margin is 2.
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = w, Height = h, Margin = 2, PureBarcode = true }
            };
            var px = writer.Write(text);

            var raw = px.Pixels;
            var rgba = new byte[raw.Length];
            Buffer.BlockCopy(raw, 0, rgba, 0, raw.Length);
            // Pure white pixels become fully transparent and all others fully opaque, so the label
            // background shows between the bars.
            for (int i = 0; i < rgba.Length; i += 4)
            {
                byte b = rgba[i];
                byte g = rgba[i + 1];
                byte r = rgba[i + 2];
                if (r == 255 && g == 255 && b == 255)
                    rgba[i + 3] = 0;
                else
                    rgba[i + 3] = 255;
            }

            // The 96 DPI setting and a stride of four bytes per pixel match the Bgra32 layout of
            // the copied buffer.
            var bmp = BitmapSource.Create(
                px.Width,
                px.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                rgba,
                px.Width * 4);
            // Freezing makes the bitmap read-only and usable from other threads.
            bmp.Freeze();
            return bmp;
        }
    }
}
