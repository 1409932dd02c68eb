using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The typed payloads a dialog hands back when its action is invoked.
/// </summary>
/// <param name="Counts">Cash count confirmed when opening a shift.</param>
/// <param name="RegisterId">Register the count belongs to.</param>
public record OpenShiftAnswer(IReadOnlyList<ShiftCashCount> Counts, Guid? RegisterId);

/// <summary>The cash-withdrawal form's answer.</summary>
public record WithdrawCashAnswer(Guid CurrencyId, decimal Amount, string Reason, bool IsDeposit = false);

/// <summary>
/// What the expense dialog hands back.
/// </summary>
public record ExpenseDraft(
    string Description,
    decimal Amount,
    Guid CurrencyId,
    Guid CategoryId,
    ExpensePeriod Period = ExpensePeriod.Day,
    DateOnly? Date = null,
    bool Repeats = false,
    DateOnly? RepeatUntil = null,
    string Recurrence = null);

/// <summary>What a package expense carries beside its concept.</summary>
/// <param name="ConceptId">Package concept being charged.</param>
/// <param name="Amount">Price paid.</param>
/// <param name="CurrencyId">Currency of the payment.</param>
public record PackageExpenseDraft(Guid ConceptId, decimal Amount, Guid CurrencyId);

/// <summary>Image selection from the product page: <paramref name="Bytes"/> replaces the
/// picture, <paramref name="Remove"/> clears it, <paramref name="Thumbnail"/> is the
/// small rendition.</summary>
public sealed record PendingProductImage(byte[] Bytes, byte[] Thumbnail, bool Remove);

/// <summary>The product dialog's answer: the product and the image beside it.</summary>
public sealed record ProductDialogResult(Product Product, PendingProductImage Image);
