using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// Reading and setting which notification toggles an entity suppresses.
/// </summary>
public interface INotificationMuteService
{
    /// <summary>Every known toggle for the entity.</summary>
    Task<IReadOnlyList<MuteToggle>> GetTogglesAsync(
        string entityType, Guid? entityId, CancellationToken ct = default);

    /// <summary>
    /// Applies the toggle set.
    /// </summary>
    Task SaveTogglesAsync(
        string entityType, Guid entityId,
        IReadOnlyList<MuteToggle> toggles, CancellationToken ct = default);
}
