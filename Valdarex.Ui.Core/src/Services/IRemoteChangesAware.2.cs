using Valdarex.Ui.Core.Infrastructure.Sync;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Implemented by a view model that can reload its data after a background sync
/// brought in remote changes.
/// </summary>
public interface IRemoteChangesAware
{
    /// <summary>
    /// Whether the view model may reload after remote changes right now.
    /// </summary>
    bool CanReloadAfterRemoteChanges { get; }

    Task ReloadAfterRemoteChangesAsync();

    /// <summary>
    /// Whether the given sync run calls for <see cref="ReloadAfterRemoteChangesAsync"/>;
    /// by default every run does.
    /// </summary>
    bool WantsReloadAfter(SyncCycleResult result) => true;
}
