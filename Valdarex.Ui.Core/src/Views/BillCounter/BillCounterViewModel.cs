/*
 * Holds a grid of bill-count rows, one per denomination, and exposes their summed total and note
 * count for binding. The constructor and UseDenominations both pick a list and call Reset, which
 * rebuilds the rows. Every row is wired to OnRowChanged when it is created and unwired before it
 * leaves, so each subtotal or error change re-raises all the computed totals. AddRow adds a blank
 * row, and Close asks the host to close with false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using System.Linq;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.BillCounter;

/// <summary>
/// Bill-change calculator dialog content: lists every configured bill denomination with
/// a count box; the subtotals and total update as you type. The configured list is
/// replaceable at runtime (<see cref="UseDenominations"/>).
/// </summary>
public partial class BillCounterViewModel : ObservableObject, IDialogViewModel
{
    /// <summary>The default denomination set used when nothing is configured or passed.</summary>
    public static IReadOnlyList<decimal> DefaultDenominations => BillDenominations.Default;

    /// <summary>
    /// Reset rebuilds the rows from this list. A null or empty input is replaced by the defaults,
    /// so the list always has at least one entry.
    /// </summary>
    private IReadOnlyList<decimal> _initial;

    public ObservableCollection<BillCountRow> Rows { get; } = new();

    public BillCounterViewModel(IReadOnlyList<decimal>? denominations = null)
    {
        _initial = denominations is { Count: > 0 } ? denominations : DefaultDenominations;
        Reset();
    }

    /// <summary>
    /// Replace the denominations with a runtime-supplied <paramref name="denominations"/>
    /// set and reset the count grid.
    /// </summary>
    public void UseDenominations(IReadOnlyList<decimal> denominations)
    {
        _initial = denominations is { Count: > 0 } ? denominations : DefaultDenominations;
        Reset();
    }

    public event Action<bool>? RequestClose;

    /// <summary>Grand total across all rows.</summary>
    public decimal Total => Rows.Sum(r => r.Subtotal);

    /// <summary>Grand total formatted for display.</summary>
    public string TotalText => Total.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>Combined notes count across all rows.</summary>
    public decimal Notes => Rows.Sum(r => r.Notes);

    public string NotesText => Notes.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>True when any row holds invalid input — host can disable its OK button.</summary>
    public bool HasError => Rows.Any(r => r.HasError);

    [RelayCommand]
    private void AddRow() => Add(string.Empty);

    [RelayCommand]
    private void Clear() => Reset();

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(false);

    // ── internals ──

    private void Reset()
    {
        // Handlers are detached before clearing so that discarded rows no longer push total
        // updates into this view model.
        foreach (var r in Rows)
            r.PropertyChanged -= OnRowChanged;
        Rows.Clear();

        // Each value is formatted with "0.##" in the current culture, so 1000 becomes "1000" with
        // no group separator and 2.50 becomes "2.5" in an English culture.
        foreach (var d in _initial)
            Add(d.ToString("0.##", CultureInfo.CurrentCulture));

        RaiseTotals();
    }

    private void Add(string denomination)
    {
        // Remove is passed in so the row can delete itself, and it detaches the handler the same
        // way Reset does.
        var row = new BillCountRow(denomination, Remove);
        row.PropertyChanged += OnRowChanged;
        Rows.Add(row);
        RaiseTotals();
    }

    private void Remove(BillCountRow row)
    {
        row.PropertyChanged -= OnRowChanged;
        Rows.Remove(row);
        RaiseTotals();
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Recompute the grand total only when a row's subtotal (or error state) changes.
        if (e.PropertyName is nameof(BillCountRow.Subtotal) or nameof(BillCountRow.HasError))
            RaiseTotals();
    }

    /// <summary>
    /// Total, Notes and HasError are computed on read with no backing fields, so each must be
    /// announced by hand after any row change.
    /// </summary>
    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(NotesText));
        OnPropertyChanged(nameof(HasError));
    }
}
