/*
 * Encodes a text payload as a QR bit matrix and accepts it only after decoding it again with the
 * ZXing reader. Encode tries each correction level in Levels with otherwise identical writer
 * settings and calls ReadsBack on every matrix produced. It returns the first matrix whose decoded
 * text equals the payload.
 */
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Text → QR matrix, for every terminal label surface the POS has.
/// </summary>
/// <remarks>
/// <para>
/// The correction levels are tried from the highest (<see cref="ErrorCorrectionLevel.H"/>)
/// down to the lowest (<see cref="ErrorCorrectionLevel.L"/>); the first matrix that reads
/// back to the same payload is the one returned.
/// </para>
/// <para>
/// If the writer throws at a level, that level is skipped and the next one is tried.
/// </para>
/// </remarks>
public static class QrMatrixEncoder
{
    /// <summary>The quiet zone expressed in modules — the writer's <c>Margin</c>
    /// padding. 4 modules, the ISO/IEC 18004 minimum.</summary>
    private const int QuietZone = 4;

    /// <summary>
    /// The strongest correction comes first, so the matrix returned has the most redundancy of any
    /// level that both encodes and reads back.
    /// </summary>
    private static readonly ErrorCorrectionLevel[] Levels =
        [ErrorCorrectionLevel.H, ErrorCorrectionLevel.Q, ErrorCorrectionLevel.M, ErrorCorrectionLevel.L];

    public static BitMatrix? Encode(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return null;

        foreach (ErrorCorrectionLevel level in Levels)
        {
            BitMatrix matrix;
            try
            {
                // Width and Height of 1 are below any real symbol size, so the writer returns the
                // matrix at one cell per module, quiet zone included.
                BarcodeWriterGeneric writer = new() { Format = BarcodeFormat.QR_CODE, Options = new QrCodeEncodingOptions
                {
                    Width = 1, Height = 1, Margin = QuietZone, CharacterSet = "UTF-8",
                    ErrorCorrection = level
                }};
                matrix = writer.Encode(payload);
            }
            catch (Exception)
            {
                continue;
            }

            // The reader must get THIS payload back off THIS matrix, or the slip would
            // print a code nothing scans back.
            if (ReadsBack(matrix, payload)) return matrix;
        }
        return null;
    }

    /// <summary>Renders the matrix the way it will be scanned — dark on light, with the
    /// quiet zone — and runs the reader over it.</summary>
    /// <remarks>
    /// Drawn at 4 px a module with the zone included.
    /// </remarks>
    public static bool ReadsBack(BitMatrix matrix, string payload)
    {
        // Example: a 21-module symbol plus the 4-module zone on each side is 29 cells wide, drawn
        // as a 116 by 116 grey image of 13,456 bytes.
        int width = matrix.Width * ModulesPerSide;
        byte[] pixels = new byte[width * width];
        // Dark modules become 0 and light ones 255, in the one-byte-per-pixel Gray8 layout the
        // luminance source reads.
        for (int y = 0; y < width; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = matrix[x / ModulesPerSide, y / ModulesPerSide] ? (byte)0 : (byte)255;

        BarcodeReaderGeneric reader = new()
        {
            Options = new DecodingOptions { PossibleFormats = [BarcodeFormat.QR_CODE], CharacterSet = "UTF-8" }
        };
        RGBLuminanceSource luminance = new(pixels, width, width, RGBLuminanceSource.BitmapFormat.Gray8);
        // A null decode result compares unequal to the payload and returns false.
        return reader.Decode(luminance)?.Text == payload;
    }

    /// <summary>Pixels drawn per module in the read-back render.</summary>
    private const int ModulesPerSide = 4;
}
