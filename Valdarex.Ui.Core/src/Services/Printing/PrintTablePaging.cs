/*
 * Greedily packs table body rows into consecutive pieces and returns only how many rows each piece
 * takes. The first piece pays both overheads against the first sheet's remaining room, or against
 * a full sheet when the first row cannot fit there. Later pieces pay only the per-piece overhead
 * against a full sheet.
 */
using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Page-break math for a paginated <b>table</b>. Given each body row's height, the
/// fixed overheads and each sheet's remaining height, returns one row-COUNT per piece, packing
/// greedily so a piece ends on the last row that truly fits and the remainder continues on the next
/// sheet.
/// </summary>
public static class PrintTablePaging
{
    /// <summary>Float tolerance so a row that exactly fills the remaining height still fits.</summary>
    const double Tolerance = 0.5;

    /// <summary>
    /// Splits <paramref name="rowHeights"/> (ALL body rows' heights in points) into consecutive
    /// pieces. <paramref name="firstAvailable"/> is the first sheet's remaining height at the table;
    /// <paramref name="sheetHeight"/> applies to each later sheet. The first piece is charged
    /// <paramref name="pieceOverhead"/> + <paramref name="firstOverhead"/>, every continuation piece
    /// <paramref name="pieceOverhead"/> alone. When not even the first row fits in
    /// <paramref name="firstAvailable"/>, the first piece is measured against a full sheet instead.
    /// Every piece holds at least one row. An empty <paramref name="rowHeights"/> yields a single
    /// piece of 0 rows (the header-only table).
    /// </summary>
    public static IReadOnlyList<int> Split(
        IReadOnlyList<double> rowHeights,
        double pieceOverhead,
        double firstOverhead,
        double firstAvailable,
        double sheetHeight)
    {
        ArgumentNullException.ThrowIfNull(rowHeights);
        if (rowHeights.Count == 0)
        {
            // A header-only table still needs one piece to print on.
            return [0];
        }

        // This is decided once, from the first row only, and the used height still starts with
        // both overheads even when a full sheet replaces the leftover room.
        var pageCapacity = pieceOverhead + firstOverhead + rowHeights[0] > firstAvailable + Tolerance
            ? sheetHeight
            : firstAvailable;
        var pieces = new List<int>();
        var used = pieceOverhead + firstOverhead;
        var count = 0;
        foreach (var height in rowHeights)
        {
            // The count > 0 guard puts a row taller than any sheet alone in its own piece instead
            // of emitting an empty piece. Example: heights 20,20,20, overheads 10 and 5, first
            // room 50, sheet 100: the second row makes 55 > 50.5, so the pieces are {1, 2}.
            if (count > 0 && used + height > pageCapacity + Tolerance)
            {
                pieces.Add(count);
                pageCapacity = sheetHeight;
                used = pieceOverhead;
                count = 0;
            }

            used += height;
            count++;
        }

        // The last piece is never empty, because the list has at least one row by this point.
        pieces.Add(count);
        return pieces;
    }
}
