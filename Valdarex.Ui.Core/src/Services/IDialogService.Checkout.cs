using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Services;

/// <summary>Una línea de cobro del checkout: moneda, modo, monto, tasa aplicada y cuenta opcional.</summary>
public record CheckoutPaymentLine(
    Guid CurrencyId,
    PaymentMethod Method,
    decimal Amount,
    decimal AppliedRate,
    Guid? PaymentAccountId = null,
    bool Confirmed = true,
    string? Reference = null,
    string? QrReference = null);

/// <summary>Resultado del diálogo de checkout: lista de cobros, cambio, cliente y venta opcional.</summary>
public record CheckoutResult(
    IReadOnlyList<CheckoutPaymentLine> Payments,
    decimal Change,
    Guid? CustomerId,
    Guid? SaleId = null,
    bool KeepOpen = false);

/// <summary>Línea del ticket: nombre del producto, cantidad, precio unitario y subtotal.</summary>
public record ReceiptLineItem(string ProductName, decimal Quantity, decimal UnitPrice, decimal Subtotal);

/// <summary>Línea de pago en el recibo: moneda, etiqueta del método, monto y marca de pendiente.</summary>
public record ReceiptPaymentLine(
    string CurrencyCode,
    string MethodLabel,
    decimal Amount,
    Guid PaymentId = default,
    bool IsPending = false,
    string? AccountAlias = null,
    string? QrReference = null);
