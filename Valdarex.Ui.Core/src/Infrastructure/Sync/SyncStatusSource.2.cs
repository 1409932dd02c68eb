using Valdarex.Ui.Core.Infrastructure.Auth;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// The real source of sync status, for a device that is connected to an
/// organization. It reports the connection and its block state as well as the
/// status of the sync cycles.
/// </summary>
public sealed class SyncStatusSource : ISyncStatusSource
{
    private readonly ServerConnection _connection;
    private readonly SyncBackgroundService _sync;

    public SyncStatusSource(ServerConnection connection, SyncBackgroundService sync)
    {
        _connection = connection;
        _sync = sync;
    }

    public bool IsConnected => _connection.IsConnected;
    public ServerError? BlockedReason => _connection.BlockedReason;

    public event Action<SyncStatus>? StatusChanged
    {
        add => _sync.StatusChanged += value;
        remove => _sync.StatusChanged -= value;
    }
}

/// <summary>
/// The inert source: never connected, never blocked, and never reports a status.
/// </summary>
public sealed class ServerSyncStatusSource : ISyncStatusSource
{
    public bool IsConnected => false;
    public ServerError? BlockedReason => null;

    public event Action<SyncStatus>? StatusChanged
    {
        add { }
        remove { }
    }
}
