/*
 * Sync status for the settings page: whether the device is paired, why it is blocked, which
 * protocol the server requires, and a change event.
 */
using Valdarex.Ui.Core.Infrastructure.Auth;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Lo que la pestaña de configuración necesita de la sincronización — estado, y avisos cuando
/// cambia. La interfaz, y no SyncBackgroundService en sí, para poder enseñar otra cosa donde no
/// hay servicio: el servidor no se sincroniza consigo mismo.
/// </summary>
public interface ISyncStatusSource
{
    bool IsConnected { get; }
    ServerError? BlockedReason { get; }

    /// <summary>
    /// The default gives null, so an implementation without protocol information reports no
    /// mismatch.
    /// </summary>
    public string? RequiredProtocol => null;

    /// <summary>Se lanza cada vez que cambia el estado de la sincronización.</summary>
    event Action<SyncStatus>? StatusChanged;
}
