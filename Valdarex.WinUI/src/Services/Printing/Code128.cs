/*
 * Code 128 symbols for the printed pages, encoded by ZXing.Net's Code128Writer (the package Ui.Core
 * already uses for its QR codes): start, data, the modulo-103 check symbol and the stop pattern.
 * Layout returns the bars as runs in modules (the narrowest bar is one module), left to right, and
 * the width of the whole pattern; the caller scales them and adds the quiet zone.
 */
using ZXing.OneD;

namespace Valdarex.WinUI.Services.Printing;

public static class Code128
{
    /// <summary>
    /// The bars of <paramref name="value"/>'s symbol as (offset, width) runs in modules, and the
    /// width of the pattern in modules.
    /// </summary>
    public static (IReadOnlyList<(int X, int Width)> Runs, int Width) Layout(string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(value);

        var modules = new Code128Writer().encode(value);
        var runs = new List<(int X, int Width)>();
        for (var x = 0; x < modules.Length; x++)
        {
            if (!modules[x])
            {
                continue;
            }
            var start = x;
            while (x + 1 < modules.Length && modules[x + 1])
            {
                x++;
            }
            runs.Add((start, x - start + 1));
        }

        return (runs, modules.Length);
    }
}
