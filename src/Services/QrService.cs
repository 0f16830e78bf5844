using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using QRCoder;

namespace MixSwitchBridge.Services;

public static class QrService
{
    /// <summary>
    /// Payload que el iPhone interpreta al escanear: IP, puertos y PIN en JSON.
    /// </summary>
    public static string BuildPayload(string ip, int vmixPort, int bridgePort, string pin)
        => JsonSerializer.Serialize(new
        {
            ip,
            vmixPort,
            bridgePort,
            pin
        });

    /// <summary>
    /// Genera un PNG en memoria y lo convierte en el tipo de imagen que WPF sabe
    /// mostrar, sin tocar el disco.
    /// </summary>
    public static BitmapSource Create(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Each QR module is drawn as 12 pixels.
        var bytes = new PngByteQRCode(data).GetGraphic(12);

        using var ms = new MemoryStream(bytes);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed
        // afterwards. Freeze lets the image be used from any thread.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
