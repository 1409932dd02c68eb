/*
 * Immutable records hold the report's filter choices, each a value with its label, and the
 * preformatted payment rows.
 */
namespace Valdarex.Ui.Core.Views.Reports;

public sealed record TransferStateChoice(TransferStateFilter Value, string Label);
public sealed record TransferAccountChoice(Guid? Id, string Label);
/// <summary>
/// Date, amount and state are stored as display text only.
/// </summary>
public sealed record TransferPaymentRow(
    Guid PaymentId,
    Guid SaleId,
    string DateText,
    string SaleNumber,
    string Account,
    string AmountText,
    string StateText,
    bool IsPending,
    bool IsCancelled);
