/*
 * Code 128 symbols for the printed pages: a value is encoded in code set C when it is an even
 * number of digits (two digits a symbol) and in code set B otherwise (printable ASCII), followed by
 * the modulo-103 check symbol and the stop pattern. Layout returns the bars as runs in modules
 * (the narrowest bar is one module), left to right, and the width of the whole pattern; the caller
 * scales them and adds the quiet zone.
 */
namespace Valdarex.WinUI.Services.Printing;

public static class Code128
{
    private const int StartB = 104;
    private const int StartC = 105;
    private const int Stop = 106;

    // Bar and space widths of each symbol value, bar first; the stop pattern has a closing bar.
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    /// <summary>The symbol values of <paramref name="value"/>: start, data, check and stop.</summary>
    public static IReadOnlyList<int> Encode(string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(value);

        var symbols = new List<int>();
        if (value.Length % 2 == 0 && value.All(char.IsAsciiDigit))
        {
            symbols.Add(StartC);
            for (var i = 0; i < value.Length; i += 2)
            {
                symbols.Add((value[i] - '0') * 10 + (value[i + 1] - '0'));
            }
        }
        else
        {
            symbols.Add(StartB);
            foreach (var c in value)
            {
                if (c < ' ' || c > '\u007F')
                {
                    throw new ArgumentException($"Code 128 set B cannot encode the character U+{(int)c:X4}.", nameof(value));
                }
                symbols.Add(c - ' ');
            }
        }

        // The start symbol counts once; each data symbol by its position.
        var check = symbols[0];
        for (var i = 1; i < symbols.Count; i++)
        {
            check += symbols[i] * i;
        }

        symbols.Add(check % 103);
        symbols.Add(Stop);
        return symbols;
    }

    /// <summary>
    /// The bars of <paramref name="value"/>'s symbol as (offset, width) runs in modules, and the
    /// width of the pattern in modules.
    /// </summary>
    public static (IReadOnlyList<(int X, int Width)> Runs, int Width) Layout(string value)
    {
        var runs = new List<(int X, int Width)>();
        var x = 0;
        foreach (var symbol in Encode(value))
        {
            var pattern = Patterns[symbol];
            for (var i = 0; i < pattern.Length; i++)
            {
                var width = pattern[i] - '0';
                // Even positions are bars, odd positions spaces.
                if (i % 2 == 0)
                {
                    runs.Add((x, width));
                }
                x += width;
            }
        }

        return (runs, x);
    }
}
