using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.Services.Camera;

/// <summary>
/// Creates an <see cref="IBarcodeScannerService"/> for a caller that needs one.
/// </summary>
public interface IBarcodeScannerFactory
{
    /// <summary>Returns an <see cref="IBarcodeScannerService"/>.</summary>
    IBarcodeScannerService Create();
}
