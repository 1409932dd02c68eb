namespace Valdarex.Ui.Core.Services;

/// <summary>The existing order being edited in the cart.</summary>
public record CartTarget(
    Guid SaleId,
    int Sequence,
    Guid CustomerId,
    string CustomerName,
    DateTime? DueDate,
    string Notes,
    Guid CurrencyId);
