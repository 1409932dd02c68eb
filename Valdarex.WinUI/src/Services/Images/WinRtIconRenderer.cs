using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Valdarex.Ui.Core.Services.Branding;

namespace Valdarex.WinUI.Services.Images;

/// <summary>
/// Renders any decodable image (PNG, JPEG, BMP, GIF, TIFF, ICO) into a
/// square PNG via WinRT imaging. The decoded bitmap
/// is scaled to cover the square (preserving aspect ratio) and center-cropped,
/// so a non-square logo never stretches.
/// </summary>
public sealed class WinRtIconRenderer : IBusinessIconRenderer
{
    public byte[]? RenderSquarePng(Stream source, int size)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (size < 1)
        {
            return null;
        }

        try
        {
            // WinRT imaging works on a background thread; the sync call off a UI
            // thread would otherwise marshal back to the app and deadlock.
            return Task.Run(async () =>
            {
                using var stream = source.AsRandomAccessStream();
                var decoder = await BitmapDecoder.CreateAsync(stream);
                using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    new BitmapTransform(),
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.DoNotColorManage);

                return await EncodeAsync(bitmap, size);
            }).GetAwaiter().GetResult();
        }
#pragma warning disable CA1031 // a corrupt / unsupported image must not crash the save
        catch
        {
            return null;
        }
#pragma warning restore CA1031
    }

    private static async Task<byte[]> EncodeAsync(SoftwareBitmap bitmap, int size)
    {
        // Scale so the shorter side equals `size`, then crop to the center.
        int srcW = bitmap.PixelWidth;
        int srcH = bitmap.PixelHeight;
        int shorter = Math.Min(srcW, srcH);
        double scale = size / (double)shorter;
        int scaledW = Math.Max(size, (int)Math.Round(srcW * scale));
        int scaledH = Math.Max(size, (int)Math.Round(srcH * scale));

        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);

        encoder.SetSoftwareBitmap(bitmap);
        encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        encoder.BitmapTransform.ScaledWidth = (uint)scaledW;
        encoder.BitmapTransform.ScaledHeight = (uint)scaledH;
        encoder.BitmapTransform.Bounds = new BitmapBounds
        {
            X = (uint)((scaledW - size) / 2),
            Y = (uint)((scaledH - size) / 2),
            Width = (uint)size,
            Height = (uint)size,
        };

        await encoder.FlushAsync();
        stream.Seek(0);

        var buffer = new byte[stream.Size];
        using var reader = new DataReader(stream);
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(buffer);
        return buffer;
    }
}
