/*
 * Carries the outcome of closing a shift back to the caller: a success flag plus the text shown on
 * failure.
 */
namespace Valdarex.Ui.Core.Services;

/// <summary>Close-shift flow result — the window stays open on failure and shows
/// <see cref="Error"/> inline (same mechanism as <see cref="ShiftOpeningResult"/>).</summary>
public sealed record ShiftClosingResult(bool Closed, string Error)
{
    public static ShiftClosingResult Cancelled { get; } = new(false, string.Empty);
}
