/*
 * Lays out a six-column table whose rows come from ItemsSource, sizing the columns in code instead
 * of with star-sized grid columns. Each size change picks full or compact mode, with a hysteresis
 * band between them. Distribute then splits the width by star weight while holding each column's
 * floor, and ApplyLayout copies those widths into the header grid and every realized row. Rows
 * prepared by the repeater get the same layout, a tap handler and an overflow menu context. Taps
 * and button clicks pass the row's Tag to the matching command, and a watch on the source
 * collection drives EmptyVisibility.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Valdarex.WinUI.Controls;

public sealed partial class CashRegisterTable : UserControl
{
    // Relative star weights and minimum widths for the full table and the compact table,
    // which hides the Details column.
    private static readonly double[] Stars = { 1.3, 0.9, 0.6, 0.9, 0.8, 1.6 };
    /// <summary>
    /// The full floors sum to 496 pixels.
    /// </summary>
    private static readonly double[] FloorsFull = { 70, 60, 40, 80, 80, 166 };
    /// <summary>
    /// Index 1 is the Details column, which gets a floor of 0 here and a star of 0 in ApplyLayout,
    /// so it ends up 0 wide in compact mode.
    /// </summary>
    private static readonly double[] FloorsCompact = { 56, 0, 40, 72, 68, 134 };
    /// <summary>
    /// The full floors (496) plus padding on both sides of the card (46) give 542. Below that width
    /// the full table cannot keep its floors, so the control switches to compact.
    /// </summary>
    internal static readonly double CompactBelow = 166 + 70 + 60 + 40 + 80 + 80 + 23 + 23;
    internal const double CardPaddingEnd = 23;
    private const double CardPadding = CardPaddingEnd * 2;
    /// <summary>
    /// The compact floors (370) plus the card padding give 416.
    /// </summary>
    internal static readonly double CompactMinimum = 134 + 56 + 40 + 72 + 68 + CardPadding;
    /// <summary>
    /// Going back to full mode needs 542 + 16 = 558. Between those widths the current mode is kept,
    /// so resizing around the threshold does not flip modes on every change.
    /// </summary>
    internal const double CompactHysteresis = 16;

    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(CashRegisterTable),
            new PropertyMetadata(false, OnIsCompactChanged));

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        private set => SetValue(IsCompactProperty, value);
    }

    private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((CashRegisterTable)d).ApplyLayout();

    /// <summary>
    /// Example: in full mode, 550 stays full and 540 turns compact. After that, 550 stays compact
    /// and only 558 or more returns to full.
    /// </summary>
    private void OnControlSizeChanged(object sender, SizeChangedEventArgs e)
    {
        double width = e.NewSize.Width;
        bool wasCompact = IsCompact;
        if (!IsCompact && width < CompactBelow)
            IsCompact = true;
        else if (IsCompact && width >= CompactBelow + CompactHysteresis)
            IsCompact = false;

        // The property change triggers the apply; only reapply when the mode did not change.
        if (IsCompact == wasCompact)
            ApplyLayout();
    }

    /// <summary>
    /// Pins columns to their floors over repeated passes. Each pass takes the pinned floors out of
    /// the available width and splits the rest among unpinned columns by star share. Any column
    /// whose share falls below its floor is pinned, and another pass runs. The loop stops on a pass
    /// that pins nothing, or after one pass per column. Example with 600 and the full arrays:
    /// column 5 gets 157.4 (&lt;166) and column 4 gets 78.7 (&lt;80), so both are pinned. Then 354
    /// split over 3.7 stars gives 124.4, 86.1, 57.4 and 86.1, and the total is 600.
    /// </summary>
    internal static double[] Distribute(double available, double[] floors, double[] stars)
    {
        var widths = new double[floors.Length];
        var floored = new bool[floors.Length];
        for (int pass = 0; pass < floors.Length; pass++)
        {
            // Recomputed from scratch each pass, because the set of pinned columns grows between
            // passes.
            double remaining = available;
            double settledStars = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                if (floored[i])
                {
                    remaining -= floors[i];
                }
                else
                {
                    settledStars += stars[i];
                }
            }
            bool newlyFloored = false;
            for (int i = 0; i < widths.Length; i++)
            {
                if (floored[i])
                {
                    widths[i] = floors[i];
                    continue;
                }
                // Max keeps a negative remainder, when the floors exceed the available width, from
                // producing negative widths. Once every column is pinned, settledStars is 0 and
                // this branch is not reached for them.
                widths[i] = settledStars > 0 ? Math.Max(0, remaining) * stars[i] / settledStars : 0;
                // Columns with a star of 0 are never pinned, so the hidden Details column stays at
                // 0 instead of being raised to a floor.
                if (stars[i] > 0 && widths[i] < floors[i])
                {
                    floored[i] = true;
                    newlyFloored = true;
                }
            }
            if (!newlyFloored)
                break;
        }
        return widths;
    }

    /// <summary>
    /// Holds the floors as a separate array until the first ApplyLayout replaces it.
    /// </summary>
    private double[] _widths = FloorsFull.ToArray();

    public CashRegisterTable()
    {
        InitializeComponent();
        SizeChanged += OnControlSizeChanged;
        // Ties the collection subscription to the visual tree. Unloading detaches the handler from
        // the source, and reloading attaches it again and refreshes the empty state.
        Loaded += (_, _) => Observe(ItemsSource);
        Unloaded += (_, _) => Observe(null);
    }

    private void ApplyLayout()
    {
        // Builds a new array so the shared Stars table is not changed. Only the Details weight is
        // zeroed.
        double[] stars = IsCompact ? new[] { Stars[0], 0, Stars[2], Stars[3], Stars[4], Stars[5] } : Stars;
        double[] floors = IsCompact ? FloorsCompact : FloorsFull;
        // Max keeps every column at its floor when the control is too narrow.
        _widths = Distribute(Math.Max(floors.Sum(), ActualWidth - CardPadding - 1), floors, stars);

        ApplyLayoutToGrid(HeaderGrid);
        // Only rows currently in the repeater are updated here. Rows realized later get their
        // layout in Rows_ElementPrepared.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(Rows); i++)
        {
            if (VisualTreeHelper.GetChild(Rows, i) is Grid row) ApplyLayoutToRow(row);
        }
    }

    private void ApplyLayoutToGrid(Grid grid)
    {
        // Grids with fewer than six columns are left as they are, which avoids indexing past their
        // column definitions.
        if (grid.ColumnDefinitions.Count < FloorsFull.Length) return;

        for (int i = 0; i < FloorsFull.Length; i++)
            grid.ColumnDefinitions[i].Width = new GridLength(_widths[i]);
        foreach (var child in grid.Children)
        {
            // Anything placed in column 1, the Details column, is collapsed in compact mode.
            if (child is FrameworkElement element && Grid.GetColumn(element) == 1)
                element.Visibility = IsCompact ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void ApplyLayoutToRow(Grid row)
    {
        ApplyLayoutToGrid(row);
        // The details host and the overflow host are switched in opposite directions, so compact
        // rows show the overflow host in place of the details host.
        if (FindById(row, "CashRegisterTable.DetailsHost") is { } detailsHost)
            detailsHost.Visibility = IsCompact ? Visibility.Collapsed : Visibility.Visible;
        if (FindById(row, "CashRegisterTable.OverflowHost") is { } overflowHost)
            overflowHost.Visibility = IsCompact ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Depth-first search by AutomationId that returns the first match. It descends only into Panel
    /// children, so elements inside non-panel containers such as a Border are not reached.
    /// </summary>
    private static FrameworkElement? FindById(Panel node, string id)
    {
        foreach (var child in node.Children)
        {
            if (child is FrameworkElement element &&
                Microsoft.UI.Xaml.Automation.AutomationProperties.GetAutomationId(element) == id)
                return element;
            if (child is Panel childPanel && FindById(childPanel, id) is { } found)
                return found;
        }
        return null;
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string ActionText
    {
        get => (string)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    public bool ActionEnabled
    {
        get => (bool)GetValue(ActionEnabledProperty);
        set => SetValue(ActionEnabledProperty, value);
    }

    public string ActionToolTip
    {
        get => (string)GetValue(ActionToolTipProperty);
        set => SetValue(ActionToolTipProperty, value);
    }

    public bool ShowActionIcon
    {
        get => (bool)GetValue(ShowActionIconProperty);
        set => SetValue(ShowActionIconProperty, value);
    }

    public ICommand? RowCommand
    {
        get => (ICommand?)GetValue(RowCommandProperty);
        set => SetValue(RowCommandProperty, value);
    }

    public ICommand? OpenShiftCommand
    {
        get => (ICommand?)GetValue(OpenShiftCommandProperty);
        set => SetValue(OpenShiftCommandProperty, value);
    }

    public ICommand? CloseShiftCommand
    {
        get => (ICommand?)GetValue(CloseShiftCommandProperty);
        set => SetValue(CloseShiftCommandProperty, value);
    }

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(CashRegisterTable),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(CashRegisterTable), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ActionTextProperty =
        DependencyProperty.Register(nameof(ActionText), typeof(string), typeof(CashRegisterTable), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ActionCommandProperty =
        DependencyProperty.Register(nameof(ActionCommand), typeof(ICommand), typeof(CashRegisterTable), new PropertyMetadata(null));

    public static readonly DependencyProperty ActionEnabledProperty =
        DependencyProperty.Register(nameof(ActionEnabled), typeof(bool), typeof(CashRegisterTable), new PropertyMetadata(true));

    public static readonly DependencyProperty ActionToolTipProperty =
        DependencyProperty.Register(nameof(ActionToolTip), typeof(string), typeof(CashRegisterTable), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShowActionIconProperty =
        DependencyProperty.Register(nameof(ShowActionIcon), typeof(bool), typeof(CashRegisterTable), new PropertyMetadata(false));

    public static readonly DependencyProperty RowCommandProperty =
        DependencyProperty.Register(nameof(RowCommand), typeof(ICommand), typeof(CashRegisterTable), new PropertyMetadata(null));

    public static readonly DependencyProperty OpenShiftCommandProperty =
        DependencyProperty.Register(nameof(OpenShiftCommand), typeof(ICommand), typeof(CashRegisterTable), new PropertyMetadata(null));

    public static readonly DependencyProperty CloseShiftCommandProperty =
        DependencyProperty.Register(nameof(CloseShiftCommand), typeof(ICommand), typeof(CashRegisterTable), new PropertyMetadata(null));

    /// <summary>
    /// Visible by default, which matches a control that has no source yet.
    /// </summary>
    public static readonly DependencyProperty EmptyVisibilityProperty =
        DependencyProperty.Register(nameof(EmptyVisibility), typeof(Visibility), typeof(CashRegisterTable), new PropertyMetadata(Visibility.Visible));

    public Visibility EmptyVisibility
    {
        get => (Visibility)GetValue(EmptyVisibilityProperty);
        private set => SetValue(EmptyVisibilityProperty, value);
    }

    /// <summary>
    /// Replacing the source moves the collection subscription to the new value and rechecks
    /// emptiness.
    /// </summary>
    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((CashRegisterTable)d).Observe(e.NewValue as IEnumerable);
    }

    private INotifyCollectionChanged? _observed;

    /// <summary>
    /// Detaching from the previous collection before attaching keeps repeated calls, from both
    /// Loaded and a source change, from stacking handlers. A source that does not raise change
    /// notifications is checked once only.
    /// </summary>
    private void Observe(IEnumerable? source)
    {
        if (_observed is not null)
            _observed.CollectionChanged -= OnCollectionChanged;
        _observed = source as INotifyCollectionChanged;
        if (_observed is not null)
            _observed.CollectionChanged += OnCollectionChanged;
        RefreshEmpty();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshEmpty();

    private void RefreshEmpty()
    {
        // Looks only at whether a first element exists. A null source counts as empty, so the
        // empty state shows.
        bool hasRows = ItemsSource?.GetEnumerator().MoveNext() == true;
        EmptyVisibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "WinUI event handler naming")]
    private void Rows_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not FrameworkElement element) return;

        // Removing before adding keeps a recycled element from ending up with the handler twice.
        element.Tapped -= Row_Tapped;
        element.Tapped += Row_Tapped;

        if (element is not Grid row) return;

        ApplyLayoutToRow(row);

        if (FindById(row, "CashRegisterTable.Overflow") is RowOverflowMenu overflow)
        {
            // Looks the item up by its index in ItemsSource. An index past the end gives null.
            var item = ItemsSource?.Cast<object?>().ElementAtOrDefault(args.Index);
            overflow.MenuContext = new RowOverflowContext(this, item, null, null, false);
            overflow.ButtonSize = (double)Application.Current.Resources["ButtonHeightMicro"];
        }
    }

    /// <summary>
    /// Walks from the tapped element up to the row. A button anywhere on that path ends the walk,
    /// so only taps on the row's plain surface invoke RowCommand with the row's Tag.
    /// </summary>
    private void Row_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // A row's own buttons keep a tap from opening its detail.
        for (DependencyObject? node = e.OriginalSource as DependencyObject; node is not null && node != sender; node = VisualTreeHelper.GetParent(node))
        {
            if (node is ButtonBase)
                return;
        }

        if (sender is FrameworkElement { Tag: { } row })
            Run(RowCommand, row);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Generated binding methods use WinUI event naming")]
    private void OnDetailsClick(object sender, RoutedEventArgs e)
    {
        Run(RowCommand, (sender as FrameworkElement)?.Tag);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Generated binding methods use WinUI event naming")]
    private void OnOpenShiftClick(object sender, RoutedEventArgs e)
    {
        Run(OpenShiftCommand, (sender as FrameworkElement)?.Tag);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Generated binding methods use WinUI event naming")]
    private void OnCloseShiftClick(object sender, RoutedEventArgs e)
    {
        Run(CloseShiftCommand, (sender as FrameworkElement)?.Tag);
    }

    /// <summary>
    /// Does nothing when the command or the row is null, or when CanExecute refuses the row.
    /// </summary>
    private static void Run(ICommand? command, object? row)
    {
        if (command is not null && row is not null && command.CanExecute(row))
            command.Execute(row);
    }
}
