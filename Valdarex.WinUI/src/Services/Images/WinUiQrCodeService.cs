using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.Services.Images;

/// <summary>
/// The WinUI host's framework-specific <see cref="IQrCodeService"/>: the platform-neutral
/// <see cref="QrBitmap"/> engine encodes the matrix, and the captured <see cref="DispatcherQueue"/>
/// hops the pixels to a WinUI <see cref="WriteableBitmap"/>.
/// </summary>
public sealed class WinUiQrCodeService : IQrCodeService
{
    private DispatcherQueue uiQueue;

    public WinUiQrCodeService(DispatcherQueue uiQueue)
    {
        this.uiQueue = uiQueue;
    }

    /// <inheritdoc/>
    /// <remarks>
    /// <para>
    /// The platform-neutral <see cref="QrBitmap"/> owns the whole "encode the payload into a QR
    /// matrix and rasterise it to a BGRA image" step; this method maps the engine image onto a WinUI
    /// <see cref="WriteableBitmap"/> the host XAML can bind, and returns that. Returns null when the
    /// payload cannot be encoded.
    /// </para>
    /// <para>
    /// The <see cref="WriteableBitmap"/> is constructed and invalidated on the dispatcher queue the
    /// shell captured at startup; the encode itself is pure computation on the caller's thread.
    /// </para>
    /// </remarks>
    public object? Render(string payload, int pixelSize = 240)
    {
        var qr = QrBitmap.Encode(payload, pixelSize);
        if (qr is null)
        {
            return null;
        }

        return UiThread.Run(uiQueue, () =>
        {
            var image = new WriteableBitmap(qr.Width, qr.Height);
            using (var stream = image.PixelBuffer.AsStream())
            {
                stream.Write(qr.Bgra, 0, qr.Bgra.Length);
            }
            image.Invalidate();
            return image;
        });
    }
}
