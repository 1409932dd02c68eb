/*
 * A FlowRequest names a target tab and optional product, package or customer ids. Open stores it
 * as pending and switches tabs through Handler, and the target screen claims it with TakePending.
 * Open remembers the tab it left, once per flow, and Finish switches back there. Shown fires after
 * every switch and on Announce, which records CurrentTab without switching.
 */
namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Requests a jump between inventory screens. An intent, not a DTO: it lives in Core so every
/// frontend resolves the same type.
/// </summary>
public sealed record FlowRequest(
    string Tab,
    IReadOnlyList<Guid>? ProductIds = null,
    Guid? PackageId = null,
    Guid? CustomerId = null);

/// <summary>
/// Owns an inventory flow's pending request and return tab as one lifetime: <see cref="Finish"/>
/// goes back to the tab the flow was opened from and drops any request still pending.
/// </summary>
public sealed class InventoryFlow : IInventoryFlow
{
    private FlowRequest? _pending;

    /// <summary>Handles a request: invoked with the tab to show.</summary>
    public Action<string>? Handler { get; set; }

    public string? CurrentTab { get; set; }

    /// <summary>The tab away from which a flow was requested; finishing returns here.</summary>
    public string? ReturnTab { get; private set; }

    /// <summary>The inventory operation tab open right now.</summary>
    public string? Showing { get; private set; }

    /// <inheritdoc cref="IInventoryFlow.Shown"/>
    public event Action<string>? Shown;

    public void Open(FlowRequest request)
    {
        _pending = request;
        // Only the first Open of a flow records ReturnTab, so chained jumps A to B to C still
        // finish at A. Opening the tab that is already current records nothing.
        if (CurrentTab is { } from && from != request.Tab && ReturnTab is null)
        {
            ReturnTab = from;
        }

        Showing = request.Tab;
        Handler?.Invoke(request.Tab);
        Shown?.Invoke(request.Tab);
    }

    public FlowRequest? TakePending(string tab)
    {
        FlowRequest? r = _pending;
        // A claim from another tab leaves the request pending. The first matching claim clears it,
        // so it is handed out once.
        if (r is null || r.Tab != tab)
        {
            return null;
        }

        _pending = null;
        return r;
    }

    /// <inheritdoc cref="IInventoryFlow.Announce"/>
    public void Announce(string tab)
    {
        CurrentTab = tab;
        Shown?.Invoke(tab);
    }

    /// <summary>Clears the operation memory: the return tab and the tab showing.</summary>
    public void Forget()
    {
        ReturnTab = null;
        Showing = null;
    }

    public void Finish()
    {
        // With no return tab, Finish does nothing, not even clearing a pending request.
        if (ReturnTab is not { } back)
        {
            return;
        }

        ReturnTab = null;
        // Drops an unclaimed request so the return tab's screen cannot pick it up later.
        _pending = null;
        Showing = back;
        Handler?.Invoke(back);
        Shown?.Invoke(back);
    }
}
