/*
 * Renders a text payload as a QR code PNG, with error correction level Q and 8 pixels per module,
 * and loads it into a frozen WPF bitmap.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace FreeWiFiHotspot.App.Services;

public sealed class QrImageService
{
    public BitmapImage Create(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        using var graphic = new PngByteQRCode(data);
        var bytes = graphic.GetGraphic(8);
        using var stream = new MemoryStream(bytes, false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the stream can be disposed on return,
        // and Freeze lets other threads use the image.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
