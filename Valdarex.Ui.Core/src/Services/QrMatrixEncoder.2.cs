using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Turns a payload into a scannable QR bit matrix — the encoding half of the
/// pair-QR flow.
/// </summary>
public static class QrMatrixEncoder
{
    /// <summary>The number of blank modules a QR code must carry around itself.</summary>
    private const int QuietZone = 4;
    private static readonly ErrorCorrectionLevel[] Levels =
    {
        ErrorCorrectionLevel.H,
        ErrorCorrectionLevel.Q,
        ErrorCorrectionLevel.M,
        ErrorCorrectionLevel.L,
    };


    /// <summary>
    /// Encode <paramref name="payload"/> at the highest error-correction level
    /// that still reads back, trying H, Q, M and then L. Each candidate is
    /// encoded and decoded back; the first level that reads is returned, and
    /// <c>null</c> means no level produced a code that reads.
    /// </summary>
    public static BitMatrix? Encode(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return null;

        foreach (var level in Levels)
        {
            BitMatrix? matrix;
            try
            {
                matrix = new BarcodeWriterGeneric
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new QrCodeEncodingOptions
                    {
                        Width = 1,
                        Height = 1,
                        Margin = QuietZone,
                        CharacterSet = "UTF-8",
                        ErrorCorrection = level,
                    }
                }.Encode(payload);
            }
            catch (Exception)
            {
                // Unrepresentable at this level — move down to one that
                // needs less room.
                continue;
            }

            if (ReadsBack(matrix, payload))
                return matrix;
        }

        return null;
    }

    /// <summary>
    /// Whether a matrix decodes back to exactly <paramref name="payload"/>.
    /// <para>
    /// Each module is enlarged to <c>QuietZone</c> pixels square and rendered
    /// as 8-bit grey — dark modules black, light ones white — then read with
    /// ZXing's QR reader in UTF-8.
    /// </para>
    /// </summary>
    public static bool ReadsBack(BitMatrix matrix, string payload)
    {
        var size = matrix.Width * QuietZone;
        var luminance = new byte[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                luminance[(y * size) + x] = matrix[x / QuietZone, y / QuietZone] ? (byte)0x00 : (byte)0xFF;

        return new BarcodeReaderGeneric { Options = new DecodingOptions { PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }, CharacterSet = "UTF-8" } }
                   .Decode(new RGBLuminanceSource(luminance, size, size, RGBLuminanceSource.BitmapFormat.Gray8))?.Text == payload;
    }
}
