/*
 * Fixed answers for the server app: never connected, never blocked, no protocol notice and no
 * change events.
 */
using Valdarex.Ui.Core.Infrastructure.Auth;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// El servidor no se sincroniza consigo mismo — no tiene nada que mirar de ese lado. La página
/// de configuración muestra la misma sección en las dos apps.
/// </summary>
public sealed class ServerSyncStatusSource : ISyncStatusSource
{
    public bool IsConnected => false;
    public ServerError? BlockedReason => null;
    public event Action<SyncStatus>? StatusChanged
    {
        // Subscriptions are dropped, since this status never changes.
        add { }
        remove { }
    }
}
