using System;
using System.IO;
using System.Runtime.CompilerServices;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.Services.Images;

/// <summary>
/// The WinUI host's framework-specific <see cref="IProductImageEncoder"/>: <see cref="WinRtImageCodec"/>
/// backs both <see cref="Prepare(Stream)"/> and every native overload of
/// <see cref="Prepare(object)"/>; the ctor-captured <see cref="DispatcherQueue"/> is the UI-marshal
/// for decode.
/// </summary>
public sealed class WinUiProductImageEncoder : IProductImageEncoder
{
    // INSIDE THIS HOST (NOT through IProductImageEncoder — see the class summary): the encoded bytes of a
    // browsed picture, keyed by the exact BitmapImage Decode returned, so Prepare can re-encode it WITHOUT a second file read.
    // ConditionalWeakTable holds the BitmapImage weakly (a dismissed preview must not leak here) and
    // compares its keys by reference — two pictures with identical bytes get their own entries.
    private readonly ConditionalWeakTable<BitmapImage, DecodedInfo> _decoded;

    private DispatcherQueue uiQueue;

    public WinUiProductImageEncoder(DispatcherQueue uiQueue)
    {
        this.uiQueue = uiQueue;
        _decoded = new ConditionalWeakTable<BitmapImage, DecodedInfo>();
    }

    // The rendition sizes of the shared codec.
    public int FullSize => WinRtImageCodec.FullSize;
    public int ThumbnailSize => WinRtImageCodec.ThumbnailSize;

    /// <summary>
    /// Reads + downscales an OPENED gallery STREAM — the platform-neutral route,
    /// delegating to the SAME <see cref="WinRtImageCodec.Prepare(Stream)"/> pipeline that caps output
    /// identically for this host as for every other.
    /// </summary>
    public PreparedImage Prepare(Stream source) => WinRtImageCodec.Prepare(source);

    /// <summary>
    /// Re-encodes the picture behind a host-native opaque frame at the host's standard sizes.
    /// A <see cref="SoftwareBitmap"/> is encoded directly; a <see cref="BitmapImage"/> this host produced
    /// is re-decoded from the bytes <see cref="Decode"/> kept; a <see cref="WriteableBitmap"/> (the webcam
    /// path) is copied out of band. Any OTHER object is a <c>frame</c> this platform never produced — a hard
    /// <see cref="ArgumentException"/>.
    /// </summary>
    public PreparedImage Prepare(object frame)
    {
        switch (frame)
        {
            case SoftwareBitmap bitmap:
                return WinRtImageCodec.Prepare(bitmap);
            case WriteableBitmap preview:
                return PrepareCameraFrame(preview);
            case BitmapImage browsed when _decoded.TryGetValue(browsed, out var decoded):
            {
                using var stream = new MemoryStream(decoded.Bytes);
                return WinRtImageCodec.Prepare(stream)
                    ?? throw new ArgumentException("The image no longer decodes.", nameof(frame));
            }
            default:
                throw new ArgumentException((frame?.GetType().Name ?? "null") + " is not an image this host produced.", nameof(frame));
        }
    }

    /// <summary>
    /// Downscales a webcam PREVIEW frame, whose pixel buffer is ours to read. The frame is copied on the
    /// UI thread into a BGRA8 <see cref="SoftwareBitmap"/> (alpha ignored) and handed to the shared
    /// <see cref="WinRtImageCodec"/> path, the very pipeline a still picture goes through, so the two
    /// cannot diverge. A frame that cannot be copied surfaces as <c>ArgumentException</c>.
    /// </summary>
    private PreparedImage PrepareCameraFrame(WriteableBitmap preview)
    {
        var softwareBitmap = UiThread.Run(uiQueue, () => SoftwareBitmap.CreateCopyFromBuffer(
            preview.PixelBuffer, BitmapPixelFormat.Bgra8,
            preview.PixelWidth, preview.PixelHeight, BitmapAlphaMode.Ignore))
            ?? throw new ArgumentException("The camera frame could not be read.", nameof(preview));

        using (softwareBitmap)
        {
            return WinRtImageCodec.Prepare(softwareBitmap);
        }
    }

    public int PixelWidthOf(object image)
    {
        return image is BitmapImage browsed && _decoded.TryGetValue(browsed, out var decoded)
            ? decoded.PixelWidth
            : 0;
    }

    /// <summary>
    /// Decodes the encoded bytes straight into a WinUI <see cref="BitmapImage"/> — no temp file, no second
    /// disk read. <c>DecodePixelWidth</c> is applied ONLY when non-zero, so a zero width keeps the
    /// full-resolution preview. The <see cref="BitmapImage"/> is constructed and bound on the UI thread
    /// (captured <see cref="DispatcherQueue"/> marshal). Returns null when the bytes do not decode.
    /// </summary>
    public object? Decode(byte[] bytes, int decodePixelWidth = 0)
    {
        var size = ReadSizeOrNull(bytes);
        if (size is not ({ } sourceWidth, _))
        {
            return null;
        }

        // Mirror the platform's DecodePixelWidth semantics: the decoded width never
        // exceeds the source's own width.
        int shownWidth = decodePixelWidth > 0 ? Math.Min(decodePixelWidth, sourceWidth) : sourceWidth;

        return UiThread.Run(uiQueue, () =>
        {
            var image = new BitmapImage();
            if (decodePixelWidth > 0)
            {
                image.DecodePixelWidth = decodePixelWidth;
            }
            // WinRT's SetSource accepts a read-only stream — no temp file, the encoded bytes as the source.
            using var stream = new MemoryStream(bytes).AsRandomAccessStream();
            image.SetSource(stream);

            // Remember the encoded image alongside the displayed BitmapImage — the recorded width is
            // what was SHOWN (see DecodedInfo).
            _decoded.Add(image, new DecodedInfo(bytes, shownWidth));

            return image;
        });
    }

    /// <summary>Oriented intrinsic size of the bytes — a fast, immediate decode with NO pixel buffer. Null when they do not decode.</summary>
    private static (int Width, int Height)? ReadSizeOrNull(byte[] bytes) => WinRtImageCodec.ReadSize(bytes);

    // One BitmapImage's kept bytes + the width it was SHOWN at — a BitmapImage scales DOWN only, so the
    // recorded width is the requested width capped at the source's own width.
    private sealed record DecodedInfo(byte[] Bytes, int PixelWidth);
}
