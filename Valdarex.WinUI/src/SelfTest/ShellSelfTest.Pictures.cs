using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// A picture of <paramref name="width"/> x <paramref name="height"/> pixels (a colour gradient, so
    /// no two corners match) encoded with <paramref name="encoderId"/> (<see cref="BitmapEncoder.PngEncoderId"/>,
    /// <see cref="BitmapEncoder.JpegEncoderId"/>...), tagged with the EXIF orientation when one is given.
    /// </summary>
    private static async Task<byte[]> MakePictureAsync(int width, int height, Guid encoderId, ushort? exifOrientation = null)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                pixels[i] = (byte)(255 * x / Math.Max(1, width - 1));       // blue
                pixels[i + 1] = (byte)(255 * y / Math.Max(1, height - 1));  // green
                pixels[i + 2] = 128;                                        // red
                pixels[i + 3] = 255;                                        // alpha
            }
        }

        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(encoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 96, 96, pixels);
        if (exifOrientation is { } orientation)
        {
            await encoder.BitmapProperties.SetPropertiesAsync(
            [
                new KeyValuePair<string, BitmapTypedValue>(
                    "System.Photo.Orientation", new BitmapTypedValue(orientation, PropertyType.UInt16)),
            ]);
        }

        await encoder.FlushAsync();
        var bytes = new byte[stream.Size];
        await stream.GetInputStreamAt(0).ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
        return bytes;
    }
}
