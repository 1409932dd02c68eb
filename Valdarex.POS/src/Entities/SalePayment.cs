using Valdarex.POS.Enums;
using System.Text.Json.Serialization;

namespace Valdarex.POS.Entities;

public class SalePayment
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrganizationId { get; init; }
    public Guid SaleId { get; init; }
    public Guid ShiftId { get; init; }
    public PaymentMethod Method { get; init; }

    /// <summary>
    /// Monto en la moneda del pago.
    /// </summary>
    public decimal Amount { get; init; }
    public Guid CurrencyId { get; init; }
    public decimal AppliedRate { get; init; }
    public Guid? PaymentAccountId { get; init; }
    /// <summary>El número o código de la operación.</summary>
    public string? Reference { get; set; }
    /// <summary>
    /// Referencia QR local.
    /// </summary>
    public string? QrReference { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Momento en que la cuenta observó el abono; vacío mientras la
    /// transferencia aún se declara o el pago en línea no se aprueba.</summary>
    public DateTime? ConfirmedAt { get; set; }

    /// <summary>
    /// Transferencia y pago en línea quedan pendientes mientras no tengan
    /// confirmación; los demás métodos nunca quedan pendientes.
    /// </summary>
    public bool IsPendingConfirmation =>
        Method is PaymentMethod.Transfer or PaymentMethod.Online && ConfirmedAt is null;

    /// <summary>El monto abonado expresado en la moneda de la venta.</summary>
    public decimal AmountInSaleCurrency => Math.Round(Amount * AppliedRate, 2);

    [JsonIgnore]
    public Sale Sale { get; init; } = null!;
}
