/*
 * Rectangle math with exclusive Right and Bottom edges, so rectangles that only touch do not
 * intersect.
 */
namespace Valdarex.Ui.Core.Shell;

/// <summary>Integer rectangle in device pixels.</summary>
public sealed record PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>Covered area; zero for an empty rectangle.</summary>
    public long Area => IsEmpty ? 0 : (long)Width * Height;

    /// <summary>
    /// For example, (0,0,10,10) and (10,0,5,5) share x=10 but do not intersect.
    /// </summary>
    public bool Intersects(PixelRect other)
        => !IsEmpty
           && !other.IsEmpty
           && X < other.Right
           && other.X < Right
           && Y < other.Bottom
           && other.Y < Bottom;

    public PixelRect Clip(PixelRect bounds)
    {
        var left = Math.Max(X, bounds.X);
        var top = Math.Max(Y, bounds.Y);
        var right = Math.Min(Right, bounds.Right);
        var bottom = Math.Min(Bottom, bounds.Bottom);
        // Disjoint inputs clamp to zero size: (0,0,5,5) clipped to (8,0,4,4) gives (8,0,0,4),
        // which is empty.
        return new PixelRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}
