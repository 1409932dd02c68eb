namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// What a redeem attempt did, for the screen to render without knowing why.
/// </summary>
public sealed record RecoveryOutcome(
    RecoveryStatus Status,
    Guid? UserId = null,
    TimeSpan? LockedFor = null)
{
    public bool Succeeded => Status == RecoveryStatus.Recovered;

    public static RecoveryOutcome NotAdministrator { get; } = new(RecoveryStatus.NotAnAdministrator);
    public static RecoveryOutcome Invalid { get; } = new(RecoveryStatus.InvalidCode);

    public static RecoveryOutcome Recovered(Guid userId) => new(RecoveryStatus.Recovered, userId);

    public static RecoveryOutcome Locked(TimeSpan left) => new(RecoveryStatus.Locked, LockedFor: left);
}
