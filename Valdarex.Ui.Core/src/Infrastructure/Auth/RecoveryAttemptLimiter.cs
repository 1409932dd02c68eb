namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Slows guessing at an administrator's recovery code.
/// <para>
/// Recovery is asked for without a session, so anyone who can reach the screen can try codes. The
/// code itself carries about 119 bits of entropy; this limiter is a second guard on top of it.
/// </para>
/// </summary>
public sealed class RecoveryAttemptLimiter : AttemptLimiter
{
    /// <summary>Tries before lockout.</summary>
    public const int MaxFailures = 5;

    /// <summary>
    /// Long lockout: the person who needs this lost their device and can wait, so a long wait costs
    /// the legitimate holder little.
    /// </summary>
    public static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);

    public RecoveryAttemptLimiter(TimeProvider? clock = null)
        : base(MaxFailures, LockDuration, clock)
    {
    }
}
