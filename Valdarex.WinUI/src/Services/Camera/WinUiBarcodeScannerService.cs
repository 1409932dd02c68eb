/*
 * Opens the first camera source group with a color source in shared read-only mode, reads its
 * frames as BGRA and passes each to a barcode decoder. A decoded code is raised through
 * BarcodeDetected on the UI queue; otherwise the frame becomes a preview bitmap raised through
 * FrameReady. StartAsync must succeed before frames flow, and StopAsync tears down the reader and
 * capture on failure, stop and disposal. The volatile flags are shared between the frame callback
 * and the UI queue: _stopped suppresses late events, and _codeFound halts scanning after the first
 * code until StopAsync clears it.
 */
using Valdarex.Ui.Core.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace Valdarex.WinUI.Services.Camera;

/// <summary>
/// Pulls camera frames, repaints a preview, and scans them for codes.
/// One <see cref="MediaFrameReader"/> owns the camera and hands frames over as BGRA.
/// </summary>
public sealed class WinUiBarcodeScannerService : IBarcodeScannerService, IAsyncDisposable
{
    private readonly DispatcherQueue _uiQueue;
    private readonly BarcodeFrameDecoder _decoder;

    private MediaCapture? _capture;
    private MediaFrameReader? _frameReader;
    private volatile bool _codeFound;
    private volatile bool _stopped;
    /// <summary>
    /// Either 0 or 1, swapped atomically so only one frame is decoded at a time and frames arriving
    /// meanwhile are dropped.
    /// </summary>
    private int _processing;
    /// <summary>
    /// Either 0 or 1, so at most one preview waits on the UI queue and a slow UI drops previews
    /// instead of building a backlog.
    /// </summary>
    private int _previewPending;

    public WinUiBarcodeScannerService(DispatcherQueue uiQueue)
    {
        _uiQueue = uiQueue;
        _decoder = new BarcodeFrameDecoder();
    }

    public event Action<object>? FrameReady;
    public event Action<string>? BarcodeDetected;

    public async Task<bool> StartAsync()
    {
        try
        {
            // Reset first so a restart after StopAsync lets frames through again.
            _stopped = false;

            IReadOnlyList<MediaFrameSourceGroup> groups = await MediaFrameSourceGroup.FindAllAsync();
            MediaFrameSourceGroup? group = groups.FirstOrDefault(g =>
                g.SourceInfos.Any(s => s.SourceKind == MediaFrameSourceKind.Color));
            if (group is null)
                return false;

            _capture = new MediaCapture();
            try
            {
                await _capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    SourceGroup = group,
                    SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                    StreamingCaptureMode = StreamingCaptureMode.Video
                });
            }
            catch
            {
                // Cleared so a later StopAsync or restart never touches a capture that failed to
                // initialize.
                _capture.Dispose();
                _capture = null;
                return false;
            }

            MediaFrameSource? source = _capture.FrameSources.Values
                .FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            if (source is null)
            {
                await StopAsync();
                return false;
            }

            _frameReader = await _capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            _frameReader.FrameArrived += OnFrameArrived;
            MediaFrameReaderStartStatus status = await _frameReader.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success)
            {
                await StopAsync();
                return false;
            }
            return true;
        }
        catch
        {
            await StopAsync();
            return false;
        }
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (_codeFound || _stopped)
            return;
        // Exchange returns the previous value; 1 means another frame is still being decoded, so
        // this one is skipped without releasing the flag.
        if (Interlocked.Exchange(ref _processing, 1) == 1)
            return;

        try
        {
            using MediaFrameReference frame = sender.TryAcquireLatestFrame();
            SoftwareBitmap? acquired = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (acquired is null)
                return;

            using SoftwareBitmap image = acquired.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                ? SoftwareBitmap.Copy(acquired)
                : SoftwareBitmap.Convert(acquired, BitmapPixelFormat.Bgra8);
            // The copy or conversion above gives 4 bytes per pixel, so a 640x480 frame needs
            // 4*640*480 = 1,228,800 bytes.
            int width = image.PixelWidth;
            int height = image.PixelHeight;
            var bgra = new byte[4 * width * height];
            image.CopyToBuffer(bgra.AsBuffer());

            string? code = _decoder.Decode(bgra, width, height);
            if (code is not null)
            {
                // Set before queuing so frames that arrive before the UI callback runs return at
                // the top.
                _codeFound = true;
                _uiQueue.TryEnqueue(() =>
                {
                    // Checked again on the UI thread because StopAsync may run between queuing and
                    // this callback.
                    if (!_stopped)
                        BarcodeDetected?.Invoke(code);
                });
                return;
            }

            PublishPreview(bgra, width, height);
        }
        catch
        {
            // One bad frame must never tear down a running scanner.
        }
        finally
        {
            Volatile.Write(ref _processing, 0);
        }
    }

    private void PublishPreview(byte[] bgra, int width, int height)
    {
        if (Interlocked.Exchange(ref _previewPending, 1) == 1)
            return;

        // The preview is drawn fully opaque.
        for (int i = 3; i < bgra.Length; i += 4)
            bgra[i] = 255;

        // Each frame allocates its own bgra array, so handing it to the queued callback leaves it
        // to that callback alone.
        bool queued = _uiQueue.TryEnqueue(() =>
        {
            try
            {
                if (_stopped)
                    return;
                var bitmap = new WriteableBitmap(width, height);
                bgra.CopyTo(bitmap.PixelBuffer);
                bitmap.Invalidate();
                FrameReady?.Invoke(bitmap);
            }
            finally
            {
                // Released in finally so a throwing handler or bitmap creation does not block all
                // later previews.
                Volatile.Write(ref _previewPending, 0);
            }
        });

        // A refused enqueue means the callback never runs, so the flag is released here or
        // previews would stop for good.
        if (!queued)
            Volatile.Write(ref _previewPending, 0);
    }

    public async Task StopAsync()
    {
        _stopped = true;
        if (_frameReader is not null)
        {
            // Unsubscribed before stopping so no new callbacks start; one already running sees
            // _stopped and publishes nothing.
            _frameReader.FrameArrived -= OnFrameArrived;
            try
            {
                await _frameReader.StopAsync();
            }
            catch
            {
                // Already stopped or torn down.
            }
            _frameReader.Dispose();
            _frameReader = null;
        }

        _capture?.Dispose();
        _capture = null;
        // Cleared last so the next StartAsync scans for a new code.
        _codeFound = false;
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
