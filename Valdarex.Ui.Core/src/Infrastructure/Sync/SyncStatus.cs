namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// States a sync can be in, from idle and syncing through success to error and three blocked
/// states.
/// </summary>
public enum SyncStatus
{
    Idle,
    Syncing,
    Synced,
    Error,
    LicenseBlocked,
    DeviceBlocked,
    ProtocolMismatch
}
