/*
 * Renders a payload as a QR image, 240 pixels unless told otherwise.
 */
namespace Valdarex.Ui.Core.Services;

public interface IQrCodeService
{
    object Render(string payload, int pixelSize = 240);
}
