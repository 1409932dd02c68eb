/*
 * Models one currency's row in a shift-close form, with fixed formatted initial and expected
 * amounts and an editable actual amount whose changes also notify the derived difference and
 * shortage flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Shifts;

public partial class CloseAmountRow : ObservableObject
{
    public CloseAmountRow(Guid currencyId, string label, decimal initialAmount, decimal expected)
    {
        CurrencyId = currencyId;
        CurrencyLabel = label;
        InitialAmountFormatted = initialAmount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        ExpectedFormatted = expected.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        Expected = expected;
        // Writes the field directly, so the row starts with a difference of zero and raises no
        // notifications.
        _actualAmount = expected;
    }

    public Guid CurrencyId { get; }

    public string CurrencyLabel { get; }

    public string InitialAmountFormatted { get; }

    public string ExpectedFormatted { get; }

    private decimal Expected { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Difference), nameof(IsShort))]
    decimal _actualAmount;

    /// <summary>
    /// For example, an actual of 95.00 against an expected 100.00 gives -5.00, which makes IsShort
    /// true.
    /// </summary>
    public decimal Difference => ActualAmount - Expected;

    public bool IsShort => Difference < 0;
}
