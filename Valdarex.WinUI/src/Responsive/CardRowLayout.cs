using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdarex.WinUI.Responsive;

/// <summary>
/// How cards gathered in one row share its width. Columns share the space in
/// proportion to their star weights, and the same numbers decide how many
/// cards fit in a row: a row only takes another card while every card in it
/// still gets at least its minimum width.
/// </summary>
public static class CardRowLayout
{
    /// <summary>
    /// Extra width a row must leave each card before it may hold more cards
    /// than it did in the previous split, so a width close to the boundary
    /// does not flip between N and N+1 columns on every measure. Applied
    /// through <see cref="RowsFor"/>'s <c>previousRows</c>.
    /// </summary>
    public const double Hysteresis = 16;

    /// <summary>
    /// How a run of cards splits into rows. Every row of two or more must give
    /// each card at least its entry in <paramref name="minWidths"/>; a row of
    /// one always fits.
    /// <para>
    /// <paramref name="aloneWhenSplit"/> marks cards that, when the run does not
    /// fit on one row, take a row of their own instead of sharing one.
    /// </para>
    /// <para>
    /// <paramref name="previousRows"/> is the split last used; a row starting
    /// where a previous row started must beat <see cref="Hysteresis"/> to grow.
    /// </para>
    /// <para>
    /// With <paramref name="balanced"/>, cards are dealt into rows of equal
    /// column count, the widest such split that fits.
    /// </para>
    /// </summary>
    public static int[] RowsFor(
        double available,
        double spacing,
        IReadOnlyList<double> stars,
        IReadOnlyList<double> minWidths,
        IReadOnlyList<int>? previousRows = null,
        IReadOnlyList<bool>? aloneWhenSplit = null,
        bool balanced = false)
    {
        var n = stars.Count;

        var previousAt = new Dictionary<int, int>();
        double SlackFor(int start, int size) =>
            previousAt.TryGetValue(start, out var earlier) && size > earlier ? Hysteresis : 0;

        if (previousRows is not null)
        {
            var index = 0;
            foreach (var size in previousRows)
            {
                previousAt[index] = size;
                index += size;
            }
        }

        if (balanced)
        {
            // Try the widest even split first; fewer columns per row only cost
            // vertical space. Falls back to rows of one, which always fit.
            for (var columns = n; columns > 1; columns--)
            {
                var rows = (n + columns - 1) / columns;
                if ((n + rows - 1) / rows != columns) continue;

                var evenRows = new List<int>();
                for (var start = 0; start < n; start += columns) evenRows.Add(Math.Min(columns, n - start));

                var at = 0;
                var fits = true;
                foreach (var size in evenRows)
                {
                    if (size > 1 && !Fits(available, spacing, stars, minWidths, at, size, SlackFor(at, size)))
                    {
                        fits = false;
                        break;
                    }
                    at += size;
                }
                if (fits) return evenRows.ToArray();
            }
            return Enumerable.Repeat(1, n).ToArray();
        }

        var rows2 = new List<int>();
        var start2 = 0;
        while (start2 < n)
        {
            var size = 1;
            var rest = n - start2;
            if (rest > 1 && (start2 == 0 || !Enumerable.Range(start2, rest).Any(i => aloneWhenSplit?[i] == true))
                && Fits(available, spacing, stars, minWidths, start2, rest, SlackFor(start2, rest)))
                size = rest;
            else if (aloneWhenSplit is not null && aloneWhenSplit[start2])
                size = 1;
            else
                for (var c = rest - 1; c > 1; c--)
                    if (!Enumerable.Range(start2 + 1, c - 1).Any(i => aloneWhenSplit?[i] == true)
                        && Fits(available, spacing, stars, minWidths, start2, c, SlackFor(start2, c)))
                    {
                        size = c;
                        break;
                    }
            rows2.Add(size);
            start2 += size;
        }
        return rows2.ToArray();
    }

    /// <summary>
    /// How many cards share the first row. <c>1</c> means the run does not fit
    /// side by side and stacks.
    /// </summary>
    public static int ColumnsFor(
        double available,
        double spacing,
        IReadOnlyList<double> stars,
        IReadOnlyList<double> minWidths) =>
        stars.Count == 0 ? 1 : RowsFor(available, spacing, stars, minWidths)[0];

    /// <summary>
    /// The pixel widths of <paramref name="count"/> cards starting at
    /// <paramref name="start"/>: the width left after the gaps, split by star
    /// weight, or evenly when the weights add up to nothing.
    /// </summary>
    public static double[] WidthsFor(double available, double spacing, IReadOnlyList<double> stars, int start, int count)
    {
        var total = 0d;
        for (var i = start; i < start + count; i++) total += stars[i];
        var gaps = spacing * (count - 1);
        var usable = Math.Max(0, available - gaps);
        var widths = new double[count];
        for (var i = 0; i < count; i++)
            widths[i] = total > 0 ? usable * stars[start + i] / total : usable / count;
        return widths;
    }

    private static bool Fits(
        double available,
        double spacing,
        IReadOnlyList<double> stars,
        IReadOnlyList<double> minWidths,
        int start,
        int count,
        double slack = 0)
    {
        var widths = WidthsFor(available, spacing, stars, start, count);
        for (var i = 0; i < count; i++)
            if (widths[i] < minWidths[start + i] + slack) return false;
        return true;
    }
}
