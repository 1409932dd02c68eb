namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Failed-PIN count for one session and whether it is locked out.
/// </summary>
public sealed record PinAttemptState(int Failures, bool Locked)
{
    /// <summary>Attempts left before the session is locked out.</summary>
    public int RemainingTries => Locked ? 0 : Math.Max(0, 5 - Failures);
}
