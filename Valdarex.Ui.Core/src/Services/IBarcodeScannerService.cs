/*
 * A barcode scanner that can be started and stopped. It reports frames and detected codes through
 * events and is disposed asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface IBarcodeScannerService : IAsyncDisposable
{
    event Action<object> FrameReady;

    event Action<string> BarcodeDetected;

    Task<bool> StartAsync();

    Task StopAsync();
}
