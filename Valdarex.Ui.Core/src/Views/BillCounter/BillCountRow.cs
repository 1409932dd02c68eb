/*
 * Models one denomination-and-quantity row of the bill counter, parsing both text fields into a
 * subtotal, the counted quantity and an error flag. Editing either field raises change
 * notifications for the values derived from it. Removal is handed to the callback supplied by
 * whoever created the row.
 */
using System.Globalization;
using Valdarex.Ui.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.BillCounter;

/// <summary>
/// One "<c>$X.XX</c> × <c>N</c> billete(s)" row of the bill counter popup.
/// A row counts toward the total only once both its value and its quantity parse.
/// </summary>
public partial class BillCountRow : ObservableObject
{
    private readonly Action<BillCountRow> _remove;

    /// <summary>
    /// A value of zero or below reads as null, so even a typed "0" denomination flags HasError.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal), nameof(SubtotalText), nameof(Notes), nameof(HasError))]
    private string _denomination;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtotal), nameof(SubtotalText), nameof(Notes), nameof(HasError))]
    private string _quantity = string.Empty;

    public BillCountRow(string denomination, Action<BillCountRow> remove)
    {
        _denomination = denomination;
        _remove = remove;
    }

    // Live only once both fields are fully parseable: an incomplete/invalid value
    // reads as null instead of a guessed number that would count toward the total
    // while the user is still typing.
    private decimal? Value => Parse(Denomination) is > 0 and var v ? v : null;
    /// <summary>
    /// Accepts only non-negative whole numbers: "3" gives 3, while "2.5" or "-1" give null, so such
    /// a row adds nothing and shows as an error.
    /// </summary>
    private decimal? Count => Parse(Quantity) is >= 0 and var c && c == decimal.Truncate(c) ? c : null;
    /// <summary>
    /// Blank text short-circuits to null before DecimalInput is tried.
    /// </summary>
    private static decimal? Parse(string? text) =>
        !string.IsNullOrWhiteSpace(text) && DecimalInput.TryParse(text, out var v) ? v : null;

    // A genuine number even while the row is still being filled in (or outright
    // zero/blank), so consumers can always recompute their own running total
    // without tracking per-row parse validity themselves.
    public decimal Subtotal => Value is { } v && Count is { } c ? v * c : 0;

    /// <summary>The counted quantity, or 0 while the row isn't complete.</summary>
    public decimal Notes => Value is { } v && Count is { } c ? c : 0;

    /// <summary>
    /// Two decimals in the current culture: denomination "20" with quantity "3" gives a subtotal of
    /// 60, shown as 60.00 under en-US.
    /// </summary>
    public string SubtotalText => Subtotal.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>True only for a row the user can see is wrong (a non-empty value that doesn't
    /// parse, or a non-empty count that isn't a non-negative whole number or has no valid value
    /// beside it) — an entirely blank row isn't an "error", it's just not counted yet.</summary>
    public bool HasError =>
        (!string.IsNullOrWhiteSpace(Denomination) && Value is null)
        || (!string.IsNullOrWhiteSpace(Quantity) && (Count is null || Value is null));

    /// <summary>
    /// The row only asks its owner to remove it; the owner's callback decides what happens to the
    /// list.
    /// </summary>
    [RelayCommand]
    private void Remove() => _remove(this);
}
