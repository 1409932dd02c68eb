/*
 * Stands in for Valdarex.WinUI's WinUiQrCodeService (IQrCodeService), which paints the QR matrix into a WinUI
 * bitmap: here the same matrix (core's QrMatrixEncoder, on ZXing) is drawn as text, two characters
 * a module and two module rows a line, so a phone can read it off the terminal. Null when the
 * payload cannot be encoded, as there. A terminal has no pixels, so pixelSize is not used.
 */
using System.Text;
using Valdarex.Ui.Core.Services;

namespace Valdarex.HeadlessShell;

public sealed class TextQrCodeService : IQrCodeService
{
    public object? Render(string payload, int pixelSize = 240)
    {
        var matrix = QrMatrixEncoder.Encode(payload);
        if (matrix is null)
        {
            return null;
        }

        var text = new StringBuilder();
        for (var y = 0; y < matrix.Height; y += 2)
        {
            for (var x = 0; x < matrix.Width; x++)
            {
                // ZXing models dark as true; the terminal's background is the light side.
                var top = matrix[x, y];
                var bottom = y + 1 < matrix.Height && matrix[x, y + 1];
                text.Append((top, bottom) switch
                {
                    (true, true) => "██",
                    (true, false) => "▀▀",
                    (false, true) => "▄▄",
                    _ => "  ",
                });
            }
            text.Append('\n');
        }
        return text.ToString();
    }
}
