using Valdarex.Ui.Core.Services;
using Valdarex.WinUI.Services.Camera;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// A scanner with no camera behind it: it starts or refuses to start as it was told, raises
/// the frames and codes it is given, and counts how often it was disposed.
/// </summary>
public sealed class FakeScanner : IBarcodeScannerService
{
    private readonly bool _starts;

    public FakeScanner(bool starts) => _starts = starts;

    public event Action<object>? FrameReady;

    public event Action<string>? BarcodeDetected;

    public bool IsRunning { get; private set; }

    public int DisposeCount { get; private set; }

    public Task<bool> StartAsync()
    {
        IsRunning = _starts;
        return Task.FromResult(_starts);
    }

    public Task StopAsync()
    {
        IsRunning = false;
        return Task.CompletedTask;
    }

    public void EmitFrame(object frame) => FrameReady?.Invoke(frame);

    public void EmitCode(string code) => BarcodeDetected?.Invoke(code);

    public ValueTask DisposeAsync()
    {
        IsRunning = false;
        DisposeCount++;
        return ValueTask.CompletedTask;
    }
}

/// <summary>A factory that hands out the one scanner it was given.</summary>
public sealed class FakeScannerFactory : IBarcodeScannerFactory
{
    private readonly IBarcodeScannerService _scanner;

    public FakeScannerFactory(IBarcodeScannerService scanner) => _scanner = scanner;

    public IBarcodeScannerService Create() => _scanner;
}
