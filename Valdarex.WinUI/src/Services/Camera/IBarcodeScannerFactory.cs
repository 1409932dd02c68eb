/*
 * Contract whose Create method returns an IBarcodeScannerService.
 */
using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.Services.Camera;

public interface IBarcodeScannerFactory
{
    IBarcodeScannerService Create();
}
