/*
 * Holds one pending entry of a fixed series for the registration dialog: identifiers and display
 * text set once at construction, plus three editable answers (amount, skip and stop). The two flag
 * hooks keep skip and stop exclusive on the row itself, while the dialog view-model listens to
 * this row's change notifications to copy the stop answer across rows of the same series. Original
 * keeps the constructed amount, so the dialog can compare it with Amount to detect edits.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Expenses;

/// <summary>
/// One editable row of the "register this month" dialog: a series the owner can
/// amend for this month only, or stop running from it.
/// </summary>
public partial class RegisterFixedLine : ObservableObject
{
    /// <summary>
    /// The amount to register for this month. It starts at the series' own
    /// amount and can be edited for this month only.
    /// </summary>
    [ObservableProperty]
    private decimal _amount;

    /// <summary>
    /// Nothing is registered for this row this month. Exclusive with
    /// <see cref="StopRepeating"/>.
    /// </summary>
    [ObservableProperty]
    private bool _skip;

    /// <summary>
    /// The series stops repeating from this month on. Checking it unchecks
    /// <see cref="Skip"/> (the two answers cannot coexist).
    /// </summary>
    [ObservableProperty]
    private bool _stopRepeating;

    public RegisterFixedLine(
        Guid seriesId, DateOnly date, string description, string currencyCode,
        decimal amount, string detail = "", string dateText = "", string skipText = "")
    {
        Detail = detail;
        SeriesId = seriesId;
        Date = date;
        DateText = dateText;
        SkipText = skipText;
        Description = description;
        CurrencyCode = currencyCode;

        // The starting amount is the original one, so a new row is not dirty.
        Original = amount;
        _amount = amount;
    }

    /// <summary>
    /// The category and the series' last month or day, pre-formatted by the
    /// view-model. The view only places it.
    /// </summary>
    public string Detail { get; }

    public Guid SeriesId { get; }

    /// <summary>
    /// The day this month of the series falls on.
    /// </summary>
    public DateOnly Date { get; }
    public string DateText { get; }
    /// <summary>
    /// Empty date text hides the date; the dialog passes an empty string for a plain monthly
    /// series, so only those rows show no day.
    /// </summary>
    public bool ShowsDate => DateText.Length > 0;

    /// <summary>
    /// The skip control's label, already localized: a daily series skips that
    /// day's entry, any other series skips the month.
    /// </summary>
    public string SkipText { get; }
    public string Description { get; }
    public string CurrencyCode { get; }

    /// <summary>
    /// The amount the row started with; not editable. Compared with
    /// <see cref="Amount"/> to tell whether the row was changed.
    /// </summary>
    public decimal Original { get; }

    /// <summary>
    /// Skipping the month and stopping the series are two different answers:
    /// the two cannot stand together.
    /// </summary>
    partial void OnSkipChanged(bool value)
    {
        // The toolkit's generated setter runs this hook only when the value actually changes, so
        // clearing the other flag here fires the opposite hook with false, which does nothing and
        // ends the exchange.
        if (value)
            StopRepeating = false;
    }

    /// <inheritdoc cref="OnSkipChanged(bool)"/>
    partial void OnStopRepeatingChanged(bool value)
    {
        if (value)
            Skip = false;
    }
}
