using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.WinUI.Shell;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace Valdarex.WinUI.Services.Branding;

/// <summary>
/// Resolves the brand's artwork to something a <see cref="BitmapImage"/> can display.
///
/// An .ico goes through <see cref="IcoFile.LargestPngFrame"/> into an in-memory stream;
/// a file without a PNG frame loads directly from its path.
/// </summary>
public static class BrandImages
{
    private const int LargestFrame = 256;

    /// <summary>
    /// The current brand artwork, or <c>null</c> when neither file can be found.
    /// </summary>
    /// <param name="decodePixelWidth">
    /// The decode width in <b>physical pixels</b>, not device-independent ones.
    /// Say physical pixels through <see cref="PhysicalPixels(double, double)"/>.
    /// </param>
    public static BitmapImage? Current(int decodePixelWidth = LargestFrame)
    {
        string? path = WindowIcon.Provider?.BusinessIconPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return Load(GenericPath, decodePixelWidth);

        return LoadIcon(path, decodePixelWidth);
    }

    /// <summary>
    /// The current artwork, sized for a device-independent square at the given rasterization
    /// scale. Converts with <see cref="PhysicalPixels(double, double)"/>.
    /// </summary>
    public static BitmapImage? Current(double dipSize, double rasterizationScale) =>
        Current(PhysicalPixels(dipSize, rasterizationScale));

    /// <summary>
    /// The in-box generic artwork, independent of the brand override.
    /// </summary>
    public static BitmapImage? Generic(int decodePixelWidth = LargestFrame) =>
        Load(GenericPath, decodePixelWidth);

    /// <summary>
    /// A device-independent size as physical pixels, with the scale floored at 1 and the
    /// result clamped between 16 and <see cref="LargestFrame"/>.
    /// </summary>
    internal static int PhysicalPixels(double dipSize, double rasterizationScale) =>
        Math.Clamp((int)Math.Ceiling(dipSize * Math.Max(rasterizationScale, 1d)), 16, LargestFrame);

    private static string GenericPath => Path.Combine(AppContext.BaseDirectory, "Assets", "ValdarexPOS-256.png");

    private static BitmapImage? Load(string path, int decodePixelWidth) =>
        File.Exists(path) ? new BitmapImage(new Uri(path)) { DecodePixelWidth = decodePixelWidth } : null;

    private static BitmapImage? LoadIcon(string path, int decodePixelWidth)
    {
        byte[]? png = LargestPngFrame(path);
        if (png is null)
            return Load(path, decodePixelWidth);

        var image = new BitmapImage { DecodePixelWidth = decodePixelWidth };
        // The image is returned blank and fills in once the PNG has been decoded.
        _ = FillAsync(image, png);
        return image;
    }

    private static async Task FillAsync(BitmapImage image, byte[] png)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(png.AsBuffer());
            stream.Seek(0);
            await image.SetSourceAsync(stream);
        }
        catch (Exception ex) when (ex is IOException
            or InvalidOperationException
            or COMException)
        {
            // The image stays blank.
        }
    }

    private static byte[]? LargestPngFrame(string path)
    {
        try
        {
            return IcoFile.LargestPngFrame(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
