using Microsoft.UI.Dispatching;
using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.Services.Camera;

/// <summary>The Windows implementation of the shared core's
/// <see cref="IBarcodeScannerFactory"/>, creating a <see cref="WinUiBarcodeScannerService"/>
/// bound to the UI dispatcher queue.</summary>
public sealed class WinUiBarcodeScannerFactory : IBarcodeScannerFactory
{
    private readonly DispatcherQueue _uiQueue;

    public WinUiBarcodeScannerFactory(DispatcherQueue uiQueue)
    {
        _uiQueue = uiQueue;
    }

    public IBarcodeScannerService Create() => new WinUiBarcodeScannerService(_uiQueue);
}
