/*
 * Binds a tabular report model to the named parts of its layout and keeps them current. The
 * ViewModel setter moves the PropertyChanged and Rows.CollectionChanged subscriptions from the old
 * model to the new one. Refresh then assigns every items source and applies the block, the note
 * and the empty-state count. Later notifications take narrower paths: property changes re-apply
 * only the note, the block or the column headers, and row changes only update the empty-state
 * count. The header scroller keeps no scroll position of its own; it copies the rows scroller's
 * horizontal offset on every view change.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

/// <summary>Presents a <see cref="TabularReportViewModel"/>: optional KPI strip,
/// optional title + headline block, a sticky header that follows the rows'
/// horizontal scroll, then the rows.</summary>
public sealed partial class ReportTableView : UserControl
{
    private TabularReportViewModel? _viewModel;

    public ReportTableView()
    {
        InitializeComponent();
        // The header's scrollbar is hidden, so it moves only by copying the rows' horizontal
        // offset. Passing true turns off the animation, so the jump is immediate.
        RowsScroller.ViewChanged += (_, _) =>
            HeaderScroller.ChangeView(RowsScroller.HorizontalOffset, null, null, true);
    }

    /// <summary>The report being presented. Swap views by pointing the same
    /// control at a different model — KPIs, block and columns re-bind in place.</summary>
    public TabularReportViewModel? ViewModel
    {
        get => _viewModel;
        set
        {
            // Detach from the old model first; otherwise its events would keep rewriting this
            // control after the swap.
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelChanged;
                _viewModel.Rows.CollectionChanged -= OnRowsChanged;
            }
            _viewModel = value;
            if (value is not null)
            {
                value.PropertyChanged += OnViewModelChanged;
                value.Rows.CollectionChanged += OnRowsChanged;
            }
            Refresh();
        }
    }

    /// <summary>Re-binds everything against the current view model.</summary>
    public void Refresh()
    {
        var model = _viewModel;
        KpiRepeater.ItemsSource = model?.Kpis;
        BlockRepeater.ItemsSource = model?.BlockKpis;
        ApplyBlock();
        HeaderRepeater.ItemsSource = model?.Columns;
        RowsRepeater.ItemsSource = model?.Rows;
        ApplyNote();
        Empty.ItemCount = model?.Rows.Count ?? 0;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TabularReportViewModel.Note)) ApplyNote();
        else if (e.PropertyName is nameof(TabularReportViewModel.BlockTitle)
                                or nameof(TabularReportViewModel.HasBlock)) ApplyBlock();
        else if (e.PropertyName == nameof(TabularReportViewModel.Columns))
            HeaderRepeater.ItemsSource = _viewModel?.Columns;
    }

    /// <summary>
    /// RowsRepeater follows the collection itself, so only the empty-state count needs pushing
    /// here.
    /// </summary>
    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => Empty.ItemCount = _viewModel?.Rows.Count ?? 0;

    private void ApplyBlock()
    {
        BlockTitleText.Text = _viewModel?.BlockTitle ?? string.Empty;
        BlockPanel.Visibility = _viewModel is { HasBlock: true }
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyNote()
    {
        NoteText.Text = _viewModel?.Note ?? string.Empty;
        // A null model or a null note gives empty text, which collapses the line.
        NoteText.Visibility = NoteText.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Right-flagged cells align right; everything else left.</summary>
    public static TextAlignment Align(bool right) => right ? TextAlignment.Right : TextAlignment.Left;

    /// <summary>Bold-flagged cells render bold; everything else normal.</summary>
    public static Windows.UI.Text.FontWeight Weight(bool bold)
        => bold ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal;
}
