using ZXing.Common;

namespace Valdarex.WinUI.Services.Images;

/// <summary>Encodes <c>Valdarex.Ui.Core.Services.QrMatrixEncoder</c>'s shared matrix into a tightly
/// packed, upscaled (nearest-neighbour) BGRA32 image.</summary>
public sealed record QrBitmap(int Width, int Height, byte[] Bgra)
{
    /// <summary>Encode <paramref name="payload"/> and upscale it so each QR module spans at least
    /// <paramref name="pixelSize"/> device pixels — <c>null</c> when the encoder yields no matrix.</summary>
    public static QrBitmap? Encode(string payload, int pixelSize)
    {
        BitMatrix? matrix = Ui.Core.Services.QrMatrixEncoder.Encode(payload);
        if (matrix is null) return null;

        int scale = Math.Max(1, (pixelSize + matrix.Width - 1) / matrix.Width);
        int width = matrix.Width * scale;
        int height = matrix.Height * scale;
        var bgra = new byte[width * height * 4];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // ZXing models dark as true, so invert for a white background.
                byte shade = matrix[x / scale, y / scale] ? (byte)0 : byte.MaxValue;
                int o = (y * width + x) * 4;
                bgra[o] = bgra[o + 1] = bgra[o + 2] = shade;
                bgra[o + 3] = byte.MaxValue;
            }
        }

        return new QrBitmap(width, height, bgra);
    }
}
