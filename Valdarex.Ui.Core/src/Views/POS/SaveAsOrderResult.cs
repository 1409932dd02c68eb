using System;

namespace Valdarex.Ui.Core.Views.POS;

/// <summary>What the cashier enters when saving a sale as an order.</summary>
public record SaveAsOrderResult(Guid CustomerId, string CustomerName, DateTime? DueDate, string? Notes, bool TakePaymentNow);
