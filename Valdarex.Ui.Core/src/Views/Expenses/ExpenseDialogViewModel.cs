/*
 * Collects and validates one expense entry in a dialog, producing an ExpenseDraft only when every
 * check passes. Generated observable properties hold the raw input. Changing the cover, repeat
 * toggle or end toggle recomputes the derived visibility flags through Notify, and a cover change
 * also rebuilds the recurrence list. Confirm turns the input into a period, start day, optional
 * end and rule, runs the expense rules and either fills Result and asks the host to close with
 * true, or shows a localized error and keeps the dialog open. Cancel closes with false and leaves
 * Result untouched.
 */
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Valdarex.Ui.Core.Views.Expenses;

/// <summary>
/// Dialog viewmodel for adding or editing an expense.
/// </summary>
public partial class ExpenseDialogViewModel : ObservableObject, IDialogViewModel
{
    /// <summary>
    /// The dialog host subscribes to this event so the dialog can be dismissed once the user confirms or cancels.
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// The localization source used for error messages and display strings.
    /// </summary>
    private readonly ILocalizationService loc;

    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    private decimal _amount;

    [ObservableProperty]
    private Currency? _selectedCurrency;

    [ObservableProperty]
    private ExpenseCategory? _selectedCategory;

    /// <summary>
    /// Setting this runs OnSelectedCoverChanged, which rebuilds Recurrences and reselects a rule.
    /// </summary>
    [ObservableProperty]
    private ExpenseCoverChoice? _selectedCover;

    [ObservableProperty]
    private DateTime? _day;

    /// <summary>
    /// Changing this runs OnRepeatsChanged, which refreshes the dependent visibility flags.
    /// </summary>
    [ObservableProperty]
    private bool _repeats;

    [ObservableProperty]
    private RecurrenceChoice? _selectedRecurrence;

    [ObservableProperty]
    private DateTime? _untilDay;

    /// <summary>
    /// Changing this runs OnNoEndChanged; true means a repeating expense has no end date.
    /// </summary>
    [ObservableProperty]
    private bool _noEnd;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>
    /// The currencies the expense can be entered in.
    /// </summary>
    public ObservableCollection<Currency> Currencies { get; } = new();

    /// <summary>
    /// The expense categories available.
    /// </summary>
    public ObservableCollection<ExpenseCategory> Categories { get; } = new();

    /// <summary>
    /// The accounting period choices.
    /// </summary>
    public ObservableCollection<ExpenseCoverChoice> Covers { get; } = new();

    /// <summary>
    /// The recurrence pattern choices, refreshed whenever the period changes.
    /// </summary>
    public ObservableCollection<RecurrenceChoice> Recurrences { get; } = new();

    /// <summary>
    /// The month a monthly expense belongs to.
    /// </summary>
    public MonthYearPicker Month { get; private set; }

    /// <summary>
    /// The month a recurring monthly expense repeats until.
    /// </summary>
    public MonthYearPicker Until { get; private set; }

    /// <summary>
    /// True when editing an existing expense.
    /// </summary>
    public bool IsEditing { get; private set; }

    // The structural fields are editable only on a new expense.
    public bool CanChangeStructure => !IsEditing;

    /// <summary>
    /// True when the expense covers a whole day.
    /// </summary>
    public bool CoversDay => SelectedCover?.Period == ExpensePeriod.Day;

    /// <summary>
    /// True when the expense covers a whole month.
    /// </summary>
    public bool CoversMonth => SelectedCover?.Period == ExpensePeriod.Month;

    /// <summary>
    /// The end-date section follows the repeat toggle.
    /// </summary>
    public bool ShowsUntil => Repeats;

    /// <summary>
    /// True when the entered values differ from the stored snapshot.
    /// </summary>
    public bool HasUnsavedChanges => _snapshot is { } snapshot && snapshot != CurrentSnapshot();

    /// <summary>
    /// While this is null, HasUnsavedChanges is false whatever the fields hold; otherwise it is
    /// compared by value with CurrentSnapshot().
    /// </summary>
    private (string Description, decimal Amount, Guid? CurrencyId, Guid? CategoryId, ExpensePeriod? Cover,
        DateTime? Day, DateOnly Month, (bool Repeats, bool NoEnd, DateOnly Str, string? Rule, DateTime? Day) Recurring)?
        _snapshot;

    /// <summary>
    /// Repeating can be set only on a new expense.
    /// </summary>
    public bool CanRepeat => CanChangeStructure;

    /// <summary>
    /// The end-date fields relate only to a repeating expense that is still editable.
    /// </summary>
    public bool ShowsUntilFields => ShowsUntil && CanChangeStructure;

    /// <summary>
    /// The recurrence choice is shown only when there is more than one option.
    /// </summary>
    public bool ShowsRecurrenceChoice => ShowsUntilFields && Recurrences.Count > 1;

    /// <summary>
    /// The end month picker, for a monthly expense that has an end.
    /// </summary>
    public bool ShowsUntilMonthPicker => ShowsUntilFields && !NoEnd && CoversMonth;

    /// <summary>
    /// The end day picker, for a daily expense that has an end.
    /// </summary>
    public bool ShowsUntilDayPicker => ShowsUntilFields && !NoEnd && CoversDay;

    /// <summary>
    /// Picks the edit or add title key from IsEditing; Notify re-raises it because it has no
    /// backing field.
    /// </summary>
    public string Title => loc.Get(IsEditing ? "Str_Expenses_EditTitle" : "Str_Expenses_DialogTitle");

    /// <summary>
    /// The entered data, null if the dialog was cancelled.
    /// </summary>
    public ExpenseDraft? Result { get; private set; }

    /// <summary>
    /// Builds the dialog.
    /// </summary>
    public ExpenseDialogViewModel(ILocalizationService loc)
    {
        // The backing fields are set directly, so no change notifications or partial change hooks
        // run during construction.
        this.loc = loc;
        _description = string.Empty;
        // A new repeating expense starts open-ended until the user turns the end date on.
        _noEnd = true;
        _errorMessage = string.Empty;

        // Both month pickers open on the current month.
        Month = new MonthYearPicker(DateOnly.FromDateTime(LocalDay.Today), null, 10, 10);
        Until = new MonthYearPicker(DateOnly.FromDateTime(LocalDay.Today), null, 10, 10);
    }

    /// <summary>
    /// Fills the choices and the fields: a new expense starts today, on the base currency, the
    /// first category and a day cover; an edited one shows its own values, and its structure
    /// (cover and repetition) stays as it is. The snapshot taken last is what unsaved changes are
    /// measured against.
    /// </summary>
    public void Initialize(IReadOnlyList<Currency> currencies, IReadOnlyList<ExpenseCategory> categories, Expense? editing = null)
    {
        Currencies.Clear();
        foreach (var currency in currencies.OrderBy(c => c.Order))
            Currencies.Add(currency);
        Categories.Clear();
        foreach (var category in categories)
            Categories.Add(category);
        Covers.Clear();
        Covers.Add(new ExpenseCoverChoice(ExpensePeriod.Day, loc.Get("Str_Expenses_CoverDay")));
        Covers.Add(new ExpenseCoverChoice(ExpensePeriod.Month, loc.Get("Str_Expenses_CoverMonth")));

        IsEditing = editing is not null;
        if (editing is null)
        {
            SelectedCurrency = Currencies.FirstOrDefault(c => c.IsBase) ?? Currencies.FirstOrDefault();
            SelectedCategory = Categories.FirstOrDefault();
            SelectedCover = Covers[0];
            Day = LocalDay.Today;
        }
        else
        {
            Description = editing.Description;
            Amount = editing.Amount;
            SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == editing.CurrencyId);
            SelectedCategory = Categories.FirstOrDefault(c => c.Id == editing.CategoryId);
            SelectedCover = Covers.FirstOrDefault(c => c.Period == editing.Period);
            Day = editing.Date.ToDateTime(TimeOnly.MinValue);
            Month.Set(editing.Date);
            Repeats = editing.IsFixed;
            if (RecurrenceRule.TryParse(editing.Recurrence, out var rule))
                SelectedRecurrence = Recurrences.FirstOrDefault(r => r.Rule == rule) ?? SelectedRecurrence;
            NoEnd = editing.FixedUntil is null;
            if (editing.FixedUntil is { } until)
            {
                Until.Set(until);
                UntilDay = until.ToDateTime(TimeOnly.MinValue);
            }
        }

        Notify();
        _snapshot = CurrentSnapshot();
    }

    /// <summary>
    /// Builds a value tuple, so two snapshots are equal when every element is equal. The rule is
    /// compared by its string form and both days by their Date part, so a time-of-day difference
    /// does not count as a change.
    /// </summary>
    private (string Description, decimal Amount, Guid? CurrencyId, Guid? CategoryId, ExpensePeriod? Cover,
        DateTime? Day, DateOnly Month, (bool Repeats, bool NoEnd, DateOnly Str, string? Rule, DateTime? Day) Recurring)
        CurrentSnapshot()
    {
        ExpenseCoverChoice? cover = SelectedCover;
        return (
            Description,
            Amount,
            SelectedCurrency?.Id,
            SelectedCategory?.Id,
            cover?.Period,
            Day?.Date,
            Month.Value,
            (Repeats, NoEnd, Until.Value,
             SelectedRecurrence?.Rule.ToString(),
             UntilDay?.Date));
    }

    /// <summary>
    /// The derived flags are computed properties with no backing field, so the generator never
    /// raises change events for them; this raises them all together after any input they depend on
    /// changes.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(CanChangeStructure));
        OnPropertyChanged(nameof(CanRepeat));
        OnPropertyChanged(nameof(ShowsUntilFields));
        OnPropertyChanged(nameof(CoversDay));
        OnPropertyChanged(nameof(CoversMonth));
        OnPropertyChanged(nameof(ShowsUntil));
        OnPropertyChanged(nameof(ShowsRecurrenceChoice));
        OnPropertyChanged(nameof(ShowsUntilMonthPicker));
        OnPropertyChanged(nameof(ShowsUntilDayPicker));
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// A null cover falls back to the day options. If the previous rule is among the new options it
    /// is reselected; otherwise the first option is taken, or null when the list is empty.
    /// </summary>
    partial void OnSelectedCoverChanged(ExpenseCoverChoice? value)
    {
        // The recurrence options depend on the period, so they are refreshed here, right when the period switches.
        RecurrenceRule? kept = SelectedRecurrence?.Rule;
        Recurrences.Clear();
        foreach (RecurrenceRule rule in RecurrenceRule.OptionsFor(value?.Period ?? ExpensePeriod.Day))
            Recurrences.Add(new RecurrenceChoice(rule, RecurrenceLabels.Of(rule, loc)));

        // Keep the recurrence when it still applies - switching day/month and back shouldn't lose it - else fall back to the first.
        SelectedRecurrence = Recurrences.FirstOrDefault(r => r.Rule == kept) ?? Recurrences.FirstOrDefault();

        // Raised after Recurrences is rebuilt so ShowsRecurrenceChoice reads the new option count.
        Notify();
    }

    /// <summary>
    /// Repeats drives ShowsUntil and every end-date flag built on it.
    /// </summary>
    partial void OnRepeatsChanged(bool value) => Notify();

    partial void OnNoEndChanged(bool value) => Notify();

    /// <summary>
    /// The generator exposes this as ConfirmCommand for the view to bind.
    /// </summary>
    [RelayCommand]
    private void Confirm()
    {
        // Both are checked before any rule runs because their Id values are read below and in the
        // result.
        if (SelectedCurrency is null || SelectedCategory is null)
        {
            Fail("Str_Expenses_ValidationError");
            return;
        }

        // Any cover other than month, including none, is treated as a day expense.
        ExpensePeriod period = CoversMonth ? ExpensePeriod.Month : ExpensePeriod.Day;

        // Whichever cover was chosen decides it - the Day picker is shown only for the day cover, the month picker otherwise.
        DateOnly day = period == ExpensePeriod.Month ? Month.Value : DateOnly.FromDateTime(Day ?? LocalDay.Today);

        bool repeats = Repeats;
        // When no recurrence is selected, Monthly is used.
        RecurrenceRule rule = SelectedRecurrence?.Rule ?? RecurrenceRule.Monthly;

        // The end is null unless the expense repeats with an end. A month cover takes the Until
        // picker month; a day cover takes UntilDay, or the start day itself when UntilDay is
        // empty.
        DateOnly? endsOn = repeats && !NoEnd
            ? period == ExpensePeriod.Month ? Until.Value : DateOnly.FromDateTime(UntilDay ?? day.ToDateTime(TimeOnly.MinValue))
            : null;

        // Today is read once and handed to the rules, so the future-date check and the start day
        // use the same local day.
        DateOnly today = DateOnly.FromDateTime(LocalDay.Today);
        try
        {
            // Checks run in order: general expense rules, then whether the rule allows the period,
            // then end before start; the first failure is thrown and caught below.
            ExpenseRules.ValidateExpense(Description, Amount, SelectedCategory.Id, period, day, today);

            if (repeats && !rule.AllowsCover(period))
                throw new ExpenseRuleException("expense_recurrence_not_allowed");

            if (endsOn is { } end && ExpenseRules.EndsBeforeStart(period, day, end))
                throw new ExpenseRuleException("expense_fixed_end_before_start");
        }
        catch (ExpenseRuleException ex)
        {
            // Only three rule codes get their own message; any other code shows the generic
            // validation error.
            string key = ex.Code switch
            {
                "expense_date_in_future" => "Str_Expenses_FutureError",
                "expense_fixed_end_before_start" => "Str_Expenses_EndBeforeStartError",
                "expense_recurrence_not_allowed" => "Str_Expenses_RecurrenceNotAllowedError",
                _ => "Str_Expenses_ValidationError"
            };
            // The dialog stays open and Result keeps its previous value, so the user can correct
            // the input and confirm again.
            Fail(key);
            return;
        }

        // Only the description is trimmed, and the rule is stored as a string only when the
        // expense repeats.
        Result = new ExpenseDraft(
            Description.Trim(),
            Amount,
            SelectedCurrency.Id,
            SelectedCategory.Id,
            period,
            day,
            repeats,
            endsOn,
            repeats ? rule.ToString() : null);
        // Result is set before the host is told to close, so the host can read it in its handler.
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Looks up the message text for the key and raises HasError so the view shows it.
    /// </summary>
    private void Fail(string key)
    {
        ErrorMessage = loc.Get(key);
        HasError = true;
    }

    /// <summary>
    /// The generator exposes this as CancelCommand; it closes with false and leaves Result as it
    /// was.
    /// </summary>
    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
