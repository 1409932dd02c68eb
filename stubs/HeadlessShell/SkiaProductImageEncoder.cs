/*
 * Stands in for Valdarex.WinUI's WinUiProductImageEncoder (IProductImageEncoder), which uses the WinRT codecs:
 * the same work on SkiaSharp. A picture is decoded once and encoded twice as JPEG (quality 80): the
 * full rendition at most 512 px and the thumbnail at most 256 px on its longest side, never scaled
 * up. Decode gives an SKBitmap, the image object this host hands around and takes back. Undecodable
 * bytes give null, as there.
 */
using SkiaSharp;
using Valdarex.Ui.Core.Services;

namespace Valdarex.HeadlessShell;

public sealed class SkiaProductImageEncoder : IProductImageEncoder
{
    private const int JpegQuality = 80;

    public int FullSize => 512;

    public int ThumbnailSize => 256;

    public PreparedImage Prepare(Stream source)
    {
        using var bitmap = SKBitmap.Decode(source);
        return bitmap is null ? null! : Prepare(bitmap);
    }

    /// <summary>Re-encodes an image this host produced (an <see cref="SKBitmap"/> from <see cref="Decode"/>).</summary>
    public PreparedImage Prepare(object frame) => frame switch
    {
        SKBitmap bitmap => Prepare(bitmap),
        _ => throw new ArgumentException((frame?.GetType().Name ?? "null") + " is not an image this host produced.", nameof(frame)),
    };

    public int PixelWidthOf(object image) => image is SKBitmap bitmap ? bitmap.Width : 0;

    public object Decode(byte[] bytes, int decodePixelWidth = 0)
    {
        if (bytes is null || bytes.Length == 0) return null!;
        var bitmap = SKBitmap.Decode(bytes);
        if (bitmap is null || decodePixelWidth <= 0 || decodePixelWidth >= bitmap.Width) return bitmap!;

        // As the platform's DecodePixelWidth: scaled down to that width, the aspect kept.
        using (bitmap)
        {
            return Scale(bitmap, decodePixelWidth, (int)Math.Max(1, Math.Round(bitmap.Height * (double)decodePixelWidth / bitmap.Width)));
        }
    }

    private PreparedImage Prepare(SKBitmap bitmap) =>
        new(Encode(bitmap, FullSize), Encode(bitmap, ThumbnailSize));

    private static byte[] Encode(SKBitmap bitmap, int longestSide)
    {
        var longest = Math.Max(bitmap.Width, bitmap.Height);
        using var image = longest > longestSide
            ? Scale(bitmap,
                (int)Math.Max(1, Math.Round(bitmap.Width * (double)longestSide / longest)),
                (int)Math.Max(1, Math.Round(bitmap.Height * (double)longestSide / longest)))
            : bitmap.Copy();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
        return data.ToArray();
    }

    internal static SKBitmap Scale(SKBitmap bitmap, int width, int height) =>
        bitmap.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKCubicResampler.Mitchell));
}
