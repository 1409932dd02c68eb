/*
 * Keeps a month/year selection as two observable choice lists plus two selected items, and
 * converts between them and a DateOnly. The constructor fills twelve culture-named months and a
 * range of years around the initial date, then calls Set. Set picks the matching entries from
 * those same lists, and Value rebuilds the first day of the selected month.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.Expenses;

/// <summary>
/// One entry of a MONTH picker: the month's number (1-12) and the name the
/// culture knows it by. The number is what maps back onto a <see cref="DateOnly"/>.
/// </summary>
public sealed record MonthChoice(int Number, string Label);

/// <summary>
/// One entry of a YEAR picker. Only the number matters, so the label IS the
/// number.
/// </summary>
public sealed record YearChoice(int Year)
{
    public string Label => Year.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// The month a picker has selected, decomposed into the two lists that show it.
///
/// Lives in Core so the logic that SETS the month is testable beside everything
/// else, without driving a visual control and reading its text back.
/// </summary>
public partial class MonthYearPicker : ObservableObject
{
    public ObservableCollection<MonthChoice> Months { get; } = [];

    public ObservableCollection<YearChoice> Years { get; } = [];

    /// <param name="initial">The selection to start with.</param>
    /// <param name="yearsBack">How far back the year list reaches.</param>
    /// <param name="yearsAhead">How far ahead it reaches.</param>
    public MonthYearPicker(
        DateOnly initial, CultureInfo? culture = null, int yearsBack = 10, int yearsAhead = 10)
    {
        // A null culture means the current culture at construction time; the month names are fixed
        // then and do not follow later culture changes.
        culture ??= CultureInfo.CurrentCulture;

        // Some cultures write month names in lower case. The first letter is
        // capitalized at the culture's own rule, never by lowering the rest.
        for (var n = 1; n <= 12; n++)
        {
            var name = culture.DateTimeFormat.GetMonthName(n);

            // Only the first character is uppercased, using the culture's casing rules, and the
            // rest is kept, so a name that is already capitalized stays as it is; the empty check
            // guards the name[0] index.
            Months.Add(new MonthChoice(n, name.Length == 0
                ? name
                : char.ToUpper(name[0], culture) + name[1..]));
        }

        // The range is inclusive at both ends: with the defaults it holds 21 years centred on the
        // initial year.
        for (var year = initial.Year - yearsBack; year <= initial.Year + yearsAhead; year++)
            Years.Add(new YearChoice(year));

        Set(initial);
    }

    /// <summary>
    /// Show a given month, so the picker can be handed the month actually under
    /// consideration rather than "now".
    /// </summary>
    public void Set(DateOnly month)
    {
        // Select from the published choices so the pickers show those instances.
        this.SelectedMonth = Months.FirstOrDefault(m => m.Number == month.Month);

        // A year outside the list falls back to the last one.
        this.SelectedYear = Years.FirstOrDefault(y => y.Year == month.Year) ?? Years.LastOrDefault();
    }

    /// <summary>
    /// The selected month on its first day; with nothing selected, the current
    /// year and January.
    /// </summary>
    public DateOnly Value =>
        new(SelectedYear?.Year ?? LocalDay.Today.Year, SelectedMonth?.Number ?? 1, 1);

    /// <summary>
    /// What is selected.
    /// </summary>
    [ObservableProperty]
    private MonthChoice? _selectedMonth;

    /// <summary>
    /// Set leaves this null only when Years is empty, because an unlisted year falls back to the
    /// last entry; while it is null, Value uses the current local year.
    /// </summary>
    [ObservableProperty]
    private YearChoice? _selectedYear;
}
