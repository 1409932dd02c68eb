namespace Valdarex.Ui.Core.Services.Updates;

/// <summary>
/// The outcome of one check — found / up to date / failed.
/// </summary>
/// <param name="Available">`true` when a newer version exists; `false` covers "up to
/// date" and "check failed" alike.</param>
/// <param name="Version">The newer version's number; `null` when none is available.</param>
/// <param name="Handle">Passed back to apply the update; `null` when none is available.</param>
/// <param name="Error">What went wrong; `null` on success — including "up to date", which is
/// an answer, not a failure.</param>
public sealed record UpdateCheckResult(bool Available, string? Version, object? Handle, string? Error)
{
    /// <summary>The answer for "up to date".</summary>
    public static UpdateCheckResult None { get; } = new(Available: false, Version: null, Handle: null, Error: null);

    /// <summary>A failed check.</summary>
    public static UpdateCheckResult Failed(string error) => new(Available: false, Version: null, Handle: null, Error: error);
}
