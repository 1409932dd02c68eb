namespace Valdarex.Ui.Core.Shell;

/// <summary>Which part of the title strip keeps Windows behaviour.</summary>
/// <remarks>The result covers the strip minus the interactive rectangles that
/// fall inside it.</remarks>
public static class CaptionRegions
{
    public static IReadOnlyList<PixelRect> Compute(PixelRect strip, IEnumerable<PixelRect> interactive)
    {
        ArgumentNullException.ThrowIfNull(interactive);
        if (strip.IsEmpty)
        {
            return [];
        }

        var clipped = interactive.Select(r => r.Clip(strip)).Where(r => !r.IsEmpty).OrderBy(r => r.X).ToList();

        // Merge horizontally overlapping spans into one, keeping the union of
        // their vertical extents.
        var merged = new List<ValueTuple<int, int, int, int>>();
        foreach (var r in clipped)
        {
            if (merged.Count > 0 && r.X < merged[^1].Item2)
            {
                var last = merged[^1];
                merged[^1] = (last.Item1, Math.Max(last.Item2, r.Right), Math.Min(last.Item3, r.Y), Math.Max(last.Item4, r.Bottom));
            }
            else
            {
                merged.Add((r.X, r.Right, r.Y, r.Bottom));
            }
        }

        var regions = new List<PixelRect>();
        var cursor = strip.X;
        foreach (var (left, right, top, bottom) in merged)
        {
            Push(regions, new PixelRect(cursor, strip.Y, left - cursor, strip.Height));
            Push(regions, new PixelRect(left, strip.Y, right - left, top - strip.Y));
            Push(regions, new PixelRect(left, bottom, right - left, strip.Bottom - bottom));
            cursor = right;
        }

        Push(regions, new PixelRect(cursor, strip.Y, strip.Right - cursor, strip.Height));
        return regions;
    }

    internal static void Push(List<PixelRect> into, PixelRect rect)
    {
        if (!rect.IsEmpty)
        {
            into.Add(rect);
        }
    }

}
