using System.Windows.Controls;
using TelneVan.Models;
using TelneVan.Services;

namespace TelneVan.Controls
{
    /// <summary>
    /// Code 128 barcode item. It keeps the QR code's design value and bound data value, and only
    /// draws its image with BarcodeService instead of a QR code.
    /// </summary>
    public class DraggableBarcode : DraggableQrCode
    {
        protected override void Refresh()
        {
            _img.Source = BarcodeService.GenerateBarcode(_value, SafeSize(ActualWidth, Width, 200), SafeSize(ActualHeight, Height, 60));
        }

        public override LabelObject ToLabelObject(double mmToPx)
        {
            var obj = base.ToLabelObject(mmToPx);
            obj.Type = "Barcode";
            return obj;
        }
    }
}
