using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.Services.Images;

/// <summary>
/// The WinUI <em>host's</em> decode/encode-and-downscale pipeline behind <see cref="PreparedImage"/>.
///
/// Every call that produces both renditions returns the full-size JPEG FIRST and the thumbnail JPEG
/// second; neither rendition is ever upscaled past the source's own pixel size.
/// </summary>
public static class WinRtImageCodec
{
    /// <summary>The longest-side pixel cap of the stored full-size rendition.</summary>
    public const int FullSize = 512;

    /// <summary>The longest-side pixel cap of the stored thumbnail rendition.</summary>
    public const int ThumbnailSize = 256;

    // JPEG quality baked into the shared codec.
    private const double JpegQuality = 0.8;

    /// <summary>
    /// Decodes an opened read stream once ("decode once, branch"), then encodes the 512px rendition and
    /// the 256px thumbnail from that same decoded bitmap. No output touches disk. Any decode failure
    /// returns null — a crafted picture file must never surface as a crash.
    /// </summary>
    public static PreparedImage? Prepare(Stream source)
    {
        try
        {
            return Task.Run(async () =>
            {
                using var raw = source.AsRandomAccessStream();
                var decoder = await BitmapDecoder.CreateAsync(raw);

                using var bitmap = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Ignore,
                    new BitmapTransform(),
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.DoNotColorManage);

                return await PrepareAsync(bitmap);
            }).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // A corrupt/undecodable picture yields null instead of a crash.
            return null;
        }
    }

    /// <summary>Downscales one already-decoded <see cref="SoftwareBitmap"/> — the camera / webcam path.</summary>
    public static PreparedImage? Prepare(SoftwareBitmap bitmap)
    {
        // GetAwaiter().GetResult(), never .Result: the latter double-wraps a fault in
        // AggregateException, hiding the original exception shape/stack behind the aggregate.
        return Task.Run(() => PrepareAsync(bitmap)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The intrinsic pixel size of already-encoded image <paramref name="bytes"/> — oriented for consistency
    /// with EXIF-aware decode — without ever allocating a pixel buffer. Returns null when the bytes are
    /// empty or do not decode.
    /// </summary>
    public static (int Width, int Height)? ReadSize(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;

        try
        {
            return Task.Run(async () =>
            {
                using var raw = new MemoryStream(bytes).AsRandomAccessStream();
                var decoder = await BitmapDecoder.CreateAsync(raw);
                return ((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight);
            }).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<PreparedImage> PrepareAsync(SoftwareBitmap bitmap)
    {
        // Full rendition — downscaled to FullSize (512px longest side).
        var full = await EncodeAsync(bitmap, FullSize);

        // Thumbnail rendition — encoded from the same decoded SoftwareBitmap (never from the
        // already-downscaled bytes), capped at ThumbnailSize (256px longest side).
        var thumbnail = await EncodeAsync(bitmap, ThumbnailSize);

        return new PreparedImage(full, thumbnail);
    }

    /// <summary>Encodes a <c>SoftwareBitmap</c> downscaled to <paramref name="longestSide"/> (aspect preserved) as a JPEG.</summary>
    private static async Task<byte[]> EncodeAsync(SoftwareBitmap bitmap, int longestSide)
    {
        var sourceWidth = bitmap.PixelWidth;
        var sourceHeight = bitmap.PixelHeight;
        var longest = Math.Max(sourceWidth, sourceHeight);

        using var stream = new InMemoryRandomAccessStream();
        var properties = new BitmapPropertySet
        {
            ["ImageQuality"] = new BitmapTypedValue(
                (float)JpegQuality, Windows.Foundation.PropertyType.Single)
        };

        var encoder = await BitmapEncoder.CreateAsync(
            BitmapEncoder.JpegEncoderId, stream, properties);
        encoder.SetSoftwareBitmap(bitmap);

        // Default to the decoded size; only scale DOWN when the longest side exceeds the cap.
        // A rendition is never upscaled past its source's own pixel dimension.
        if (longest > longestSide && longest > 0)
        {
            var scale = (double)longestSide / longest;
            encoder.BitmapTransform.ScaledWidth = (uint)Math.Max(1, Math.Round(sourceWidth * scale));
            encoder.BitmapTransform.ScaledHeight = (uint)Math.Max(1, Math.Round(sourceHeight * scale));
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }
        await encoder.FlushAsync();
        stream.Seek(0);

        byte[] encoded = new byte[stream.Size];
        using var reader = new DataReader(stream);
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(encoded);
        return encoded;
    }
}
