/*
 * Hands a product's cost-sheet request to a handler; TakePending yields it, or null.
 */
using System;

namespace Valdarex.Ui.Core.Services;

public interface ICostSheetLauncher
{
    Action Handler { get; set; }

    void RequestForProduct(Guid productId, string productName);

    (Guid ProductId, string ProductName)? TakePending();
}
