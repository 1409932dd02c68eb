/*
 * Turns a pending month into editable rows, keeps the rows consistent while the user edits, and
 * produces the list to register on confirmation. Initialize must run first: it sets Month,
 * rebuilds Lines from the pending lines, hooks each row's change event and raises Title. While the
 * dialog is open, OnLineChanged copies a series' stop answer across that series' rows. Confirm
 * validates the amounts, builds Result in row order and asks to close with true; Cancel closes
 * with false without setting Result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Expenses;

/// <summary>
/// The lines a month needs, shaped for the dialog that asks first. The amount
/// is decided before anything is written, and only the series that are actually
/// waiting are offered.
/// </summary>
public partial class RegisterFixedExpensesDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    public RegisterFixedExpensesDialogViewModel(ILocalizationService loc)
    {
        this._loc = loc;
        _errorMessage = string.Empty;

        Lines = new ObservableCollection<RegisterFixedLine>();
    }

    /// <inheritdoc />
    public event Action<bool>? RequestClose;

    public ObservableCollection<RegisterFixedLine> Lines { get; }

    public DateOnly Month { get; private set; }

    /// <summary>
    /// Names the pending month the dialog was initialized with, not the month
    /// the table is showing. <see cref="Initialize"/> raises it.
    /// </summary>
    public string Title => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        _loc.Get("Str_Expenses_RegisterFixedTitle"),
        FixedExpensesNotice.MonthName(Month, _loc));

    /// <summary>
    /// What to register, to be handed to <c>POS</c>. Null when the dialog was
    /// cancelled, so the caller can tell "cancel" from "register nothing".
    /// </summary>
    public IReadOnlyList<FixedMonthLine>? Result { get; private set; }

    public void Initialize(
        PendingFixedMonth pending,
        System.Collections.Generic.IReadOnlyList<Currency> currencies)
    {
        Month = pending.Month;
        Lines.Clear();

        foreach (var line in pending.Lines)
        {
            // Each pending line's head must carry a series id, because a null one throws
            // InvalidOperationException at .Value. A currency id not found in currencies leaves
            // the code empty rather than failing.
            var row = new RegisterFixedLine(
                line.Head.FixedSeriesId!.Value, line.Date,
                line.Head.Description ?? string.Empty,
                currencies.FirstOrDefault(c => c.Id == line.Head.CurrencyId)?.Code ?? string.Empty,
                line.Amount,
                DetailOf(line.Head),
                // The month label serves as the date for a plain monthly series;
                // every other series shows its day.
                IsPlainMonthly(line.Head) ? string.Empty : DayText(line.Date),
                _loc.Get(SkipKeyOf(line.Head)));

            // Rows of one series share one StopRepeating answer; see OnLineChanged.
            row.PropertyChanged += OnLineChanged;

            Lines.Add(row);
        }

        // Month's setter raises nothing, so Title is announced by hand once Month holds the new
        // pending month.
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Only a daily rule gets the "skip this day" label; any other rule, or one
    /// that cannot be read, skips the month.
    /// </summary>
    private static string SkipKeyOf(Expense head)
    {
        return RecurrenceRule.TryParse(head.Recurrence, out var rule)
            && rule.Frequency == RecurrenceFrequency.Daily
            ? "Str_Expenses_SkipDay"
            : "Str_Expenses_Skip";
    }

    /// <summary>
    /// A monthly expense on a monthly rule: the month label already says when it
    /// falls, so no day is shown for it.
    /// </summary>
    private static bool IsPlainMonthly(Expense head)
    {
        // Both conditions must hold: a monthly expense whose rule is weekly, daily or unreadable
        // still shows its day.
        return head.Period == ExpensePeriod.Month
            && RecurrenceRule.TryParse(head.Recurrence, out var rule)
            && rule.Frequency == RecurrenceFrequency.Monthly;
    }

    private string DayText(DateOnly day)
    {
        // The day-first order is the same in every language; the '/' in the pattern becomes the
        // shared culture's date separator.
        return day.ToString("dd/MM/yyyy", AppCulture.SharedFor(_loc.CurrentLanguage));
    }

    /// <summary>
    /// Keeps every row of one series on the same StopRepeating answer: changing
    /// it on one row changes it on the others.
    /// </summary>
    private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Checking Skip UNCHECKS StopRepeating, and unchecking that raises this
        // same event again: the second pass sees a setter that is already
        // false and writes nothing, so the loop ends.
        if (e.PropertyName != nameof(RegisterFixedLine.StopRepeating)
            || sender is not RegisterFixedLine changed)
            return;

        // Example: a daily series has three rows A, B and C. Ticking stop on A sets B, whose own
        // event then sets A (unchanged, silent) and C; C's event finds A and B already true. Each
        // of these sets also clears that row's skip through its own hook.
        foreach (var other in Lines.Where(
            l => l.SeriesId == changed.SeriesId && !ReferenceEquals(l, changed)))
        {
            other.StopRepeating = changed.StopRepeating;
        }
    }

    /// <summary>
    /// "Category · last month" — what the series is, because the amount alone
    /// does not say what is being asked about.
    /// </summary>
    private string DetailOf(Expense head)
    {
        // A monthly series is dated by its month name and any other by its full day; the wording
        // key follows the same split plus whether the series is deleted, giving four keys.
        var period = head.Period == ExpensePeriod.Month
            ? FixedExpensesNotice.MonthName(head.Date, _loc)
            : DayText(head.Date);

        var key = head.Period == ExpensePeriod.Month
            ? head.IsDeleted ? "Str_Expenses_LastMonthDeleted" : "Str_Expenses_LastMonth"
            : head.IsDeleted ? "Str_Expenses_LastDayDeleted" : "Str_Expenses_LastDay";

        // A deleted series gets its own wording.
        var last = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get(key),
            period);

        var category = head.Category?.Name;
        // Without a usable category name the detail is only the last-period text, with no leading
        // separator.
        return string.IsNullOrWhiteSpace(category) ? last : $"{category} · {last}";
    }

    /// <summary>
    /// True once any row was skipped, stopped or had its amount changed.
    /// </summary>
    public bool HasUnsavedChanges => Lines.Any(
        l => l.Skip || l.StopRepeating || l.Amount != l.Original);

    [RelayCommand]
    private void Confirm()
    {
        // A row that is neither skipped nor stopped needs a positive amount.
        if (Lines.Any(l => !l.Skip && !l.StopRepeating && l.Amount <= 0m))
        {
            ErrorMessage = _loc.Get("Str_Expenses_ValidationError");
            HasError = true;
            return;
        }

        var lines = new List<FixedMonthLine>();
        // Every row is sent, skipped and stopped ones included, in the order the rows were listed,
        // so the receiver gets each answer.
        lines.AddRange(Lines.Select(l =>
            new FixedMonthLine(l.SeriesId, l.Date, l.Amount, l.Skip, l.StopRepeating)));

        Result = lines.AsReadOnly();
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }
}
