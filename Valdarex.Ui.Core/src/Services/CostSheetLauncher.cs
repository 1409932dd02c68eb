/*
 * Holds at most one pending product request and calls the handler. TakePending returns the request
 * once and then clears it, so a newer request overwrites one that was never taken.
 */
using System;

namespace Valdarex.Ui.Core.Services;

public sealed class CostSheetLauncher : ICostSheetLauncher
{
    private (Guid ProductId, string ProductName)? _pending;

    public Action? Handler { get; set; }

    public void RequestForProduct(Guid productId, string productName)
    {
        _pending = (productId, productName);
        Handler?.Invoke();
    }

    public (Guid ProductId, string ProductName)? TakePending()
    {
        var value = _pending;
        _pending = null;
        return value;
    }
}
