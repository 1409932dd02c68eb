/*
 * Carries the outcome of opening a shift: whether it opened, plus the message shown when it did
 * not.
 */
namespace Valdarex.Ui.Core.Services;

/// <summary>Open-shift flow result — the window stays open on failure and shows
/// <see cref="Error"/> inline (same mechanism as <see cref="NewProductResult"/>).</summary>
public sealed record ShiftOpeningResult(bool Opened, string Error)
{
    public static ShiftOpeningResult Cancelled { get; } = new(false, string.Empty);
}
