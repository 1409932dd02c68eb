/*
 * Builds a read-only display row for one extra package expense. Ids, the amount and the currency
 * id are copied from the PackageExpense entity. The concept name, currency code and rate text
 * arrive from the caller as ready-made strings.
 */
using Valdarex.Purchasing.Entities;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>
/// Fila de un gasto adicional del paquete.
/// ConceptName se resuelve antes de construir la fila.
/// </summary>
public class PackageExpenseRow
{
    public PackageExpenseRow(
        PackageExpense expense,
        string conceptName,
        string currencyCode,
        string appliedRateText = "")
    {
        Id           = expense.Id;
        ConceptId    = expense.ConceptId;
        ConceptName  = conceptName;
        Amount       = expense.Amount;
        CurrencyId   = expense.CurrencyId;
        CurrencyCode = currencyCode;
        // The base amount is the original amount times the applied rate, so 10 × 36 gives 360.
        AmountBase   = expense.Amount * expense.AppliedRate;
        AppliedRateText = appliedRateText;
    }

    public Guid    Id           { get; }
    public Guid    ConceptId    { get; }
    public string  ConceptName  { get; }
    public decimal Amount       { get; }
    public Guid    CurrencyId   { get; }
    public string  CurrencyCode { get; }
    public decimal AmountBase   { get; }
    public string  AppliedRateText { get; }
}
