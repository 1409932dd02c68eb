using ZXing;

namespace Valdarex.WinUI.Services.Camera;

/// <summary>Decodes one BGRA32 video frame into the text of the first barcode/QR ZXing finds in
/// it.</summary>
public sealed class BarcodeFrameDecoder
{
    private readonly BarcodeReaderGeneric _reader = new()
    {
        AutoRotate = true,
        Options = { TryHarder = true },
    };

    /// <summary><paramref name="bgra"/> is tightly packed BGRA32 (4 bytes/pixel, rows top-to-bottom);
    /// ZXing reads it as <c>BGR32</c>, ignoring the fourth byte.</summary>
    /// <returns><c>null</c> when no barcode/QR is in the frame or the input is empty/
    /// malformed.</returns>
    public string? Decode(byte[] bgra, int width, int height)
    {
        if (width <= 0 || height <= 0 || bgra.Length < 4 * width * height)
        {
            return null;
        }

        var source = new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGR32);
        return _reader.Decode(source)?.Text;
    }
}
