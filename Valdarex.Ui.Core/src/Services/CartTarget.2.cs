using System;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Identifies the held sale being edited in the cashier cart. The cart service has no POS dependency,
/// so the sale is carried as plain values.
/// </summary>
public record CartTarget(
    Guid      SaleId,
    int       Sequence,
    Guid      CustomerId,
    string?   CustomerName,
    DateTime? DueDate,
    string?   Notes,
    Guid      CurrencyId);
