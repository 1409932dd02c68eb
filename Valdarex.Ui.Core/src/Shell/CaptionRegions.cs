/*
 * Turns a caption strip and the bounds of its clickable controls into the draggable rectangles
 * that remain: controls are clipped to the strip, sorted and merged left to right, and the strip
 * around each merged hole is emitted as up to three pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdarex.Ui.Core.Shell;

/// <summary>Physical-pixel bounds.</summary>
public sealed record PixelRect(int X, int Y, int Width, int Height)
{
    public int Right  => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    /// <summary>
    /// Multiplied in long so large sizes cannot overflow int; empty rectangles report 0 even when a
    /// side is negative.
    /// </summary>
    public long Area    => IsEmpty ? 0L : (long)Width * Height;

    /// <summary>
    /// The comparisons are strict, so rectangles that share only an edge do not intersect.
    /// </summary>
    public bool Intersects(PixelRect other) =>
        !IsEmpty && !other.IsEmpty && X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    public PixelRect Clip(PixelRect bounds)
    {
        var x = Math.Max(X, bounds.X);
        var y = Math.Max(Y, bounds.Y);
        var right = Math.Min(Right, bounds.Right);
        var bottom = Math.Min(Bottom, bounds.Bottom);
        // Rectangles that do not overlap give a negative width or height here, which is clamped to
        // 0, so the result is empty and Compute drops it.
        return new PixelRect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }
}

/// <summary>
/// Computes the regions of the caption strip that the window may own as its own title bar. Everything
/// else inside the rectangle stays unowned, because an owned rectangle swallows the mouse.
/// </summary>
public static class CaptionRegions
{
    /// <summary>
    /// <paramref name="strip"/> and every element of <paramref name="interactive"/> are physical pixels,
    /// on the same side of whatever transform produced them.
    /// </summary>
    public static IReadOnlyList<PixelRect> Compute(PixelRect strip, IEnumerable<PixelRect> interactive)
    {
        ArgumentNullException.ThrowIfNull(interactive);
        if (strip.IsEmpty) return Array.Empty<PixelRect>();

        // Clipped and ordered, so the gaps fall out of one left-to-right pass. An interactive rectangle
        // that pokes above the strip is clipped rather than dropped — its visible part still needs the
        // hole punched out.
        var holes = interactive
            .Select(r => r.Clip(strip))
            .Where(r => !r.IsEmpty)
            .OrderBy(r => r.X)
            .ToList();

        // Overlapping holes are merged into one.
        var merged = new List<(int Left, int Right, int Top, int Bottom)>();
        foreach (var hole in holes)
        {
            // The test is strict: a hole starting exactly at the previous Right stays separate,
            // and the zero-width gap between the two is dropped by Add.
            if (merged.Count > 0 && hole.X < merged[^1].Right)
            {
                var last = merged[^1];
                merged[^1] = (last.Left, Math.Max(last.Right, hole.Right), Math.Min(last.Top, hole.Y), Math.Max(last.Bottom, hole.Bottom));
            }
            else
            {
                merged.Add((hole.X, hole.Right, hole.Y, hole.Bottom));
            }
        }

        var into = new List<PixelRect>();
        var cursor = strip.X;
        // Example: strip (0,0,100,30) with holes (10,5,20,10) and (25,0,10,30) merges to columns
        // 10–35 spanning 0–30, giving (0,0,10,30) and (35,0,65,30); the zero-height pieces above
        // and below are dropped.
        foreach (var (left, right, top, bottom) in merged)
        {
            Add(into, new PixelRect(cursor, strip.Y, left - cursor, strip.Height));
            Add(into, new PixelRect(left, strip.Y, right - left, top - strip.Y));
            Add(into, new PixelRect(left, bottom, right - left, strip.Bottom - bottom));
            cursor = right;
        }
        Add(into, new PixelRect(cursor, strip.Y, strip.Right - cursor, strip.Height));
        return into;
    }

    /// <summary>Adds the rectangle unless it is empty.</summary>
    internal static void Add(List<PixelRect> into, PixelRect rect)
    {
        if (!rect.IsEmpty) into.Add(rect);
    }
}
