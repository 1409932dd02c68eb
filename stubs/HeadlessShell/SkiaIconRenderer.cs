/*
 * Stands in for Valdarex.WinUI's WinRtIconRenderer (IBusinessIconRenderer), which uses the WinRT codecs: the
 * same work on SkiaSharp, as SkiaProductImageEncoder does for product photos. The picture is decoded
 * and turned upright by its EXIF orientation, scaled so its shorter side is the square's side (the
 * aspect kept) and cut to the square at its centre, then encoded as PNG; a transparent picture stays
 * transparent. Undecodable bytes or a size below one give null, as there.
 */
using SkiaSharp;
using Valdarex.Ui.Core.Services.Branding;

namespace Valdarex.HeadlessShell;

public sealed class SkiaIconRenderer : IBusinessIconRenderer
{
    public byte[]? RenderSquarePng(Stream source, int size)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (size < 1) return null;

        using var codec = SKCodec.Create(source);
        using var bitmap = codec is null ? null : SKBitmap.Decode(codec);
        if (bitmap is null) return null;

        // Scale so the shorter upright side equals `size`, then crop to the centre.
        var turned = codec!.EncodedOrigin >= SKEncodedOrigin.LeftTop;
        var (width, height) = turned ? (bitmap.Height, bitmap.Width) : (bitmap.Width, bitmap.Height);
        var scale = size / (double)Math.Min(width, height);
        var scaledW = Math.Max(size, (int)Math.Round(width * scale));
        var scaledH = Math.Max(size, (int)Math.Round(height * scale));
        using var scaled = turned
            ? SkiaProductImageEncoder.Scale(bitmap, scaledH, scaledW)
            : SkiaProductImageEncoder.Scale(bitmap, scaledW, scaledH);

        using var square = new SKBitmap(new SKImageInfo(size, size));
        using (var canvas = new SKCanvas(square))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Translate(-((scaledW - size) / 2), -((scaledH - size) / 2));
            canvas.Concat(Upright(codec.EncodedOrigin, scaled.Width, scaled.Height));
            canvas.DrawBitmap(scaled, 0, 0, SKSamplingOptions.Default);
        }
        using var data = square.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    // Maps the stored picture (w x h) onto its upright form, as RespectExifOrientation does there.
    private static SKMatrix Upright(SKEncodedOrigin origin, int w, int h) => origin switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
        _ => SKMatrix.Identity,
    };
}
