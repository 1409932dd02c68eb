namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Results a sync verification can report, from a match to the reasons it could not tell.
/// </summary>
public enum SyncVerifyOutcome
{
    Matches,
    Differs,
    Inconclusive,
    NotConnected,
    Unreachable,
    Blocked
}
