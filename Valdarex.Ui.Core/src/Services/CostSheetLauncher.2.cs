namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Carries the "open this product's cost sheet" request from a catalog editor to the cost-sheets
/// shell screen. The App layer fills <see cref="Handler"/> with the handler that switches
/// the shell over to the cost sheets screen, and calls that handler on this same (UI) thread once a
/// request is queued. The request is remembered either way, so a request made just before the cost-sheets
/// screen has ever been visited still reaches its view's BeginInit.
/// </summary>
public sealed class CostSheetLauncher : ICostSheetLauncher
{
    private (Guid ProductId, string Name)? _pending;

    /// <inheritdoc />
    /// <remarks>Assigned once at App startup, right after the shell exists.</remarks>
    public Action? Handler { get; set; }

    /// <inheritdoc />
    public void RequestForProduct(Guid productId, string productName)
    {
        _pending = (productId, productName);
        Handler?.Invoke();
    }

    /// <inheritdoc />
    public (Guid ProductId, string Name)? TakePending()
    {
        var pending = _pending;
        _pending = null;
        return pending;
    }
}
