using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Optional companion to <see cref="INavigable"/>: asks to be told when changes
/// have arrived from another branch.
/// </summary>
/// <remarks>
/// <para>
/// Lets the view reload <i>without reinitializing</i>: what is loaded, paging or
/// the filters keep intact, rather than navigating away and back. It is
/// deliberately separate from <c>INavigable</c> rather than another method in it,
/// because requiring every view to implement yet another member would make
/// interfaces that are optional look compulsory, and because most views have no
/// reason to care about synchronisation.
/// </para>
/// <para>
/// Detection is structural: if a view implements <see cref="INavigable"/> and this
/// interface and pulls changes down, the host calls
/// <see cref="ReloadAfterRemoteChangesAsync"/> once the pull has been applied and
/// the store's events subscribed. A view that does not implement it behaves as
/// before with no additional work.
/// </para>
/// </remarks>
public interface IRemoteChangesAware
{
    /// <summary>
    /// Whether it is appropriate to reload now. A view with unsaved edits, for
    /// instance, should answer <c>false</c> and let its own save logic decide.
    /// </summary>
    bool CanReloadAfterRemoteChanges { get; }

    /// <summary>Re-reads the information shown, without altering navigation state.</summary>
    Task ReloadAfterRemoteChangesAsync();

    /// <summary>
    /// Whether the result of a cycle justifies reloading at all. A round that only
    /// uploaded echoes of this machine's own edits changes nothing worth showing.
    /// </summary>
    /// <remarks>
    /// A default implementation so that adding the interface to a view is opting in
    /// rather than a breaking change, and so that views which cannot know — the
    /// catalogue, say, which has loads that do not come from the sync queue — keep
    /// reloading whenever anything arrived.
    /// </remarks>
    bool WantsReloadAfter(Infrastructure.Sync.SyncCycleResult result) => true;
}
