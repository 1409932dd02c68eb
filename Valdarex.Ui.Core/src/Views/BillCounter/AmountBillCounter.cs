/*
 * Connects one amount field to a bill counter popup: it opens and closes the popup, forwards every
 * change of the counter's Total to the write callback, and on the first opening loads
 * denominations from an optional source. If the source throws, BillDenominations.Default is used
 * instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.BillCounter;

/// <summary>
/// Glue between one amount field and the reusable bill counter: owns the popup's
/// open/close state and a <see cref="BillCounterViewModel"/>, pushing the computed
/// total back through a callback whenever it changes.
/// </summary>
public partial class AmountBillCounter : ObservableObject
{
    private readonly Action<decimal> _write;
    private readonly IBillDenominationsSource? _source;
    private bool _listLoaded;
    private bool _loading;

    [ObservableProperty] private bool _isOpen;

    /// <summary>The counter itself; when a denominations source is given, its list is
    /// loaded the first time the popup opens, never at construction.</summary>
    public BillCounterViewModel Counter { get; }

    /// <param name="write">Called with the counter's total whenever it changes.</param>
    /// <param name="source">Optional; when given, its denomination list is loaded once,
    /// the first time the counter opens. If loading fails, BillDenominations.Default is used.</param>
    public AmountBillCounter(Action<decimal> write, IBillDenominationsSource? source = null)
    {
        _write = write;
        _source = source;
        Counter = new BillCounterViewModel(null);
        Counter.PropertyChanged += (_, e) =>
        {
            // Skip the programmatic reloads UseDenominations() does while applying a
            // freshly-loaded list: they generate no "what the user typed" to report.
            if (!_loading && e.PropertyName == nameof(BillCounterViewModel.Total))
                _write(Counter.Total);
        };
    }

    [RelayCommand]
    private async Task Toggle()
    {
        if (IsOpen)
        {
            IsOpen = false;
            return;
        }

        if (!_listLoaded)
        {
            // Set before awaiting, so a Toggle arriving while the load is pending skips loading
            // instead of starting it again; a failed load is never retried.
            _listLoaded = true;
            if (_source is not null)
            {
                IReadOnlyList<decimal> list;
                // Any exception from the source is swallowed here and replaced by the default
                // list.
                try { list = await _source.GetAsync(); }
                catch { list = BillDenominations.Default; }
                // Raised around UseDenominations so the totals it recomputes are not written back;
                // the finally clears it even if that call throws.
                _loading = true;
                try { Counter.UseDenominations(list); }
                finally { _loading = false; }
            }
        }

        IsOpen = true;
    }
}
