/*
 * Feeds the settings page from two places. The connection state and protocol notice are read live
 * from ServerConnection on every access. Change events are passed straight through to
 * SyncBackgroundService, so nothing is cached here.
 */
using Valdarex.Ui.Core.Infrastructure.Auth;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// El estado de la sincronización para la configuración: la conexión con el servidor, y los
/// cambios que avisa el servicio de sincronización en segundo plano.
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
    /// <summary>
    /// Null unless the connection has recorded a protocol mismatch; a blank version shows as "?".
    /// </summary>
    public string? RequiredProtocol => _connection.ProtocolMismatch?.Required;

    /// <summary>La página se suscribe directamente a los cambios del servicio de
    /// sincronización.</summary>
    public event Action<SyncStatus>? StatusChanged
    {
        // Handlers are attached to the background service itself, so they receive its events
        // directly and must be removed there through this same accessor.
        add => _sync.StatusChanged += value;
        remove => _sync.StatusChanged -= value;
    }
}
