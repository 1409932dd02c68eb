/*
 * A table control that combines a filter bar, a sort flyout, a column header, a row list, a pager
 * and loading, error and empty states. Hosts drive it through dependency properties. A few of
 * these have change callbacks that push values into named inner elements, such as the filter
 * wrapping, the scroll mode and the reorder behaviour on Rows. A tap on a row goes through the
 * ElementPrepared hook, then a visual-tree check that skips taps on buttons, then an index lookup
 * that finds the bound item for RowCommand. The public helper methods compute visibilities,
 * margins and brushes only from the arguments passed in.
 */
using System;
using System.Windows.Input;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Valdarex.WinUI.Responsive;
using Windows.Foundation;

namespace Valdarex.WinUI.Controls;

public sealed partial class DataTableShell : UserControl
{
    /// <summary>
    /// The callback first re-hosts horizontal chips and then recomputes the filter bar visibility.
    /// WrapFilters assigns FiltersContent again, which re-enters this callback. On that second pass
    /// the content is a ButtonWrapPanel, so WrapFilters returns early and only the visibility is
    /// updated.
    /// </summary>
    public static readonly DependencyProperty FiltersContentProperty =
        DependencyProperty.Register(
            nameof(FiltersContent),
            typeof(object),
            typeof(DataTableShell),
            new PropertyMetadata(null,
                static (d, _) =>
                {
                    var shell = (DataTableShell)d;
                    shell.WrapFilters();
                    shell.UpdateFilterBarVisibility();
                }));

    /// <summary>
    /// This property has a private setter and is derived from FiltersContent and ShowSort, so hosts
    /// read it but never set it. Its default of Visible matches ShowSort's default of true.
    /// </summary>
    public static readonly DependencyProperty FilterBarVisibilityProperty =
        DependencyProperty.Register(
            nameof(FilterBarVisibility),
            typeof(Visibility),
            typeof(DataTableShell),
            new PropertyMetadata(Visibility.Visible));

    public static readonly DependencyProperty ColumnHeaderContentProperty =
        DependencyProperty.Register(
            nameof(ColumnHeaderContent),
            typeof(object),
            typeof(DataTableShell),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(System.Collections.IEnumerable),
            typeof(DataTableShell),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(
            nameof(ItemTemplate),
            typeof(DataTemplate),
            typeof(DataTableShell),
            new PropertyMetadata(null));

    /// <summary>
    /// Changing ShowSort recomputes the filter bar visibility, because the bar stays up while
    /// either sort or filters need it.
    /// </summary>
    public static readonly DependencyProperty ShowSortProperty =
        DependencyProperty.Register(
            nameof(ShowSort),
            typeof(bool),
            typeof(DataTableShell),
            new PropertyMetadata(true,
                static (d, _) => ((DataTableShell)d).UpdateFilterBarVisibility()));

    public static readonly DependencyProperty SortOptionsProperty =
        DependencyProperty.Register(
            nameof(SortOptions),
            typeof(System.Collections.IEnumerable),
            typeof(DataTableShell),
            new PropertyMetadata(null));

    /// <summary>
    /// FillSortMenu compares this value to each option with Equals to decide which menu item is
    /// checked. Clicking a menu item assigns the option itself.
    /// </summary>
    public static readonly DependencyProperty SelectedSortProperty =
        DependencyProperty.Register(
            nameof(SelectedSort),
            typeof(object),
            typeof(DataTableShell),
            new PropertyMetadata(null));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(
            nameof(IsLoading),
            typeof(bool),
            typeof(DataTableShell),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ErrorMessageProperty =
        DependencyProperty.Register(
            nameof(ErrorMessage),
            typeof(string),
            typeof(DataTableShell),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty EmptyMessageProperty =
        DependencyProperty.Register(
            nameof(EmptyMessage),
            typeof(string),
            typeof(DataTableShell),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ItemCountProperty =
        DependencyProperty.Register(
            nameof(ItemCount),
            typeof(int),
            typeof(DataTableShell),
            new PropertyMetadata(0));

    /// <summary>
    /// CurrentPage and PageCount both default to 1. PagerVisibility collapses the pager at a page
    /// count of 1 or less.
    /// </summary>
    public static readonly DependencyProperty CurrentPageProperty =
        DependencyProperty.Register(
            nameof(CurrentPage),
            typeof(int),
            typeof(DataTableShell),
            new PropertyMetadata(1));

    public static readonly DependencyProperty PageCountProperty =
        DependencyProperty.Register(
            nameof(PageCount),
            typeof(int),
            typeof(DataTableShell),
            new PropertyMetadata(1));

    public static readonly DependencyProperty RangeTextProperty =
        DependencyProperty.Register(
            nameof(RangeText),
            typeof(string),
            typeof(DataTableShell),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty GoToPageCommandProperty =
        DependencyProperty.Register(
            nameof(GoToPageCommand),
            typeof(ICommand),
            typeof(DataTableShell),
            new PropertyMetadata(null));

    public static readonly DependencyProperty RowCommandProperty =
        DependencyProperty.Register(
            nameof(RowCommand),
            typeof(ICommand),
            typeof(DataTableShell),
            new PropertyMetadata(null));

    /// <summary>
    /// The callback runs only when the value actually changes. Because the default is true, the
    /// initial scroll setup is whatever InitializeComponent builds, and ApplyScrollsRows first runs
    /// when a host sets false.
    /// </summary>
    public static readonly DependencyProperty ScrollsRowsProperty =
        DependencyProperty.Register(
            nameof(ScrollsRows),
            typeof(bool),
            typeof(DataTableShell),
            new PropertyMetadata(true,
                static (d, e) => ((DataTableShell)d).ApplyScrollsRows((bool)e.NewValue)));

    public static readonly DependencyProperty InCardProperty =
        DependencyProperty.Register(
            nameof(InCard),
            typeof(bool),
            typeof(DataTableShell),
            new PropertyMetadata(false));

    /// <summary>
    /// The command is forwarded to the reorder attached property on the Rows repeater rather than
    /// kept here. Rows already exists when this runs, because the constructor fills it before any
    /// host can set a value.
    /// </summary>
    public static readonly DependencyProperty ReorderCommandProperty =
        DependencyProperty.Register(
            nameof(ReorderCommand),
            typeof(ICommand),
            typeof(DataTableShell),
            new PropertyMetadata(null, static (d, e) =>
                PointerReorderBehavior.SetReorderCommand(((DataTableShell)d).Rows, (ICommand?)e.NewValue)));

    /// <summary>
    /// This flag is forwarded the same way. Its default of false means reordering stays off until a
    /// host enables it.
    /// </summary>
    public static readonly DependencyProperty IsReorderEnabledProperty =
        DependencyProperty.Register(
            nameof(IsReorderEnabled),
            typeof(bool),
            typeof(DataTableShell),
            new PropertyMetadata(false, static (d, e) =>
                PointerReorderBehavior.SetIsEnabled(((DataTableShell)d).Rows, (bool)e.NewValue)));

    public static readonly DependencyProperty EmptyStateProperty =
        DependencyProperty.Register(
            nameof(EmptyState),
            typeof(UIElement),
            typeof(DataTableShell),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(
            nameof(Actions),
            typeof(object),
            typeof(DataTableShell),
            new PropertyMetadata(null));

    public DataTableShell()
    {
        // This call has to come first, because Rows, DragGhostLayer and SortButton are created by
        // it, and the next three lines use them.
        InitializeComponent();
        PointerReorderBehavior.SetGhostShape(Rows, ReorderGhostShape.Rows);
        PointerReorderBehavior.SetGhostLayer(Rows, DragGhostLayer);
        BuildSortMenu();
    }

    // Flyout items are rebuilt from SortOptions each time it opens — a sort
    // list is tiny and can arrive after construction, where a one-time build
    // would show nothing.
    private void BuildSortMenu()
    {
        var menu = new MenuFlyout();
        // The handler captures this menu instance, so each time it opens it is filled in place.
        menu.Opening += (_, _) => FillSortMenu(menu);
        SortButton.Flyout = menu;
    }

    private void FillSortMenu(MenuFlyout menu)
    {
        // Clearing first stops items from piling up on every open. A null SortOptions leaves an
        // empty flyout.
        menu.Items.Clear();
        if (SortOptions == null)
        {
            return;
        }

        foreach (var option in SortOptions)
        {
            // Capture the live option — a re-resolved snapshot can
            // be a distinct instance that Equals() rejects.
            var captured = option;
            // SortOption.Label reads better than ToString(); any
            // other option type falls back to ToString().
            var label = option.GetType().GetProperty("Label")?.GetValue(option) as string
                        ?? option.ToString()
                        ?? string.Empty;
            // The item is checked only when Equals matches SelectedSort. With a null SelectedSort
            // and non-null options, no item is checked.
            var item = new ToggleMenuFlyoutItem
            {
                Text = label,
                IsChecked = Equals(option, SelectedSort),
            };
            // Setting SelectedSort does not update items that are already built. The checked mark
            // moves the next time the flyout opens and is rebuilt.
            item.Click += (_, _) => SelectedSort = captured;
            menu.Items.Add(item);
        }
    }

    private void WrapFilters()
    {
        // Chips laid as one StackPanel slot silently clipped the overflow;
        // re-host them in a wrapping panel instead. A caller's own wrap
        // panel (or any non-horizontal host) already wraps and is kept.
        if (FiltersContent is not StackPanel { Orientation: Orientation.Horizontal } stack)
        {
            return;
        }

        // The stack's spacing becomes extra right margin on each child, so horizontal gaps survive
        // the move. For example, with a spacing of 8, a child with zero margin ends up with
        // Thickness(0, 0, 8, 8). The wrap panel's bottom margin of -8 cancels the 8 added below
        // the last line of chips.
        var spacing = stack.Spacing;
        var wrap = new ButtonWrapPanel
        {
            Margin = new Thickness(0, 0, 0, -8),
        };
        // The loop works on a snapshot list, because it removes children from the collection it
        // would otherwise be enumerating. Each element is detached from the stack before being
        // added to the wrap panel, since an element can have only one parent.
        foreach (var element in System.Linq.Enumerable.ToList(stack.Children))
        {
            stack.Children.Remove(element);
            if (element is FrameworkElement fe)
            {
                fe.Margin = new Thickness(
                    fe.Margin.Left,
                    fe.Margin.Top,
                    fe.Margin.Right + spacing,
                    fe.Margin.Bottom + 8);
            }

            wrap.Children.Add(element);
        }

        // This assignment replaces the host's stack and fires the FiltersContent callback again,
        // as described above.
        FiltersContent = wrap;
    }

    public object? FiltersContent
    {
        get => GetValue(FiltersContentProperty);
        set => SetValue(FiltersContentProperty, value);
    }

    public Visibility FilterBarVisibility
    {
        get => (Visibility)GetValue(FilterBarVisibilityProperty);
        private set => SetValue(FilterBarVisibilityProperty, value);
    }

    private void UpdateFilterBarVisibility() =>
        FilterBarVisibility = ComputeFilterBarVisibility(FiltersContent, ShowSort);

    /// <summary>
    /// The method is static and pure. For example, null filters with showSort false gives
    /// Collapsed, and any non-null filters gives Visible whatever showSort is.
    /// </summary>
    public static Visibility ComputeFilterBarVisibility(object? filtersContent, bool showSort) =>
        (filtersContent != null || showSort) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public object? ColumnHeaderContent
    {
        get => GetValue(ColumnHeaderContentProperty);
        set => SetValue(ColumnHeaderContentProperty, value);
    }

    public System.Collections.IEnumerable? ItemsSource
    {
        get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate?)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public bool ShowSort
    {
        get => (bool)GetValue(ShowSortProperty);
        set => SetValue(ShowSortProperty, value);
    }

    public System.Collections.IEnumerable? SortOptions
    {
        get => (System.Collections.IEnumerable?)GetValue(SortOptionsProperty);
        set => SetValue(SortOptionsProperty, value);
    }

    public object? SelectedSort
    {
        get => GetValue(SelectedSortProperty);
        set => SetValue(SelectedSortProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public string? ErrorMessage
    {
        get => (string?)GetValue(ErrorMessageProperty);
        set => SetValue(ErrorMessageProperty, value);
    }

    public string? EmptyMessage
    {
        get => (string?)GetValue(EmptyMessageProperty);
        set => SetValue(EmptyMessageProperty, value);
    }

    public int ItemCount
    {
        get => (int)GetValue(ItemCountProperty);
        set => SetValue(ItemCountProperty, value);
    }

    public int CurrentPage
    {
        get => (int)GetValue(CurrentPageProperty);
        set => SetValue(CurrentPageProperty, value);
    }

    public int PageCount
    {
        get => (int)GetValue(PageCountProperty);
        set => SetValue(PageCountProperty, value);
    }

    public string RangeText
    {
        get => (string)GetValue(RangeTextProperty);
        set => SetValue(RangeTextProperty, value);
    }

    public ICommand? GoToPageCommand
    {
        get => (ICommand?)GetValue(GoToPageCommandProperty);
        set => SetValue(GoToPageCommandProperty, value);
    }

    public ICommand? RowCommand
    {
        get => (ICommand?)GetValue(RowCommandProperty);
        set => SetValue(RowCommandProperty, value);
    }

    // Columns fill the card height and scroll internally when the row count
    // outgrows it; hosts whose rows must grow the page (a ScrollViewer
    // content pane) turn this off.
    public bool ScrollsRows
    {
        get => (bool)GetValue(ScrollsRowsProperty);
        set => SetValue(ScrollsRowsProperty, value);
    }

    private void ApplyScrollsRows(bool scrolls)
    {
        // Scrolling mode keeps a larger top and bottom inset inside the card. Non-scrolling mode
        // tightens it to 8, because the rows flow into the host's own scroller.
        RowsPanel.Margin = scrolls
            ? new Thickness(28, 20, 28, 28)
            : new Thickness(28, 8, 28, 8);
        // Disabling both the scroll mode and the scroll bar lets the rows take their full height,
        // so the outer host scrolls instead.
        RowsScroller.VerticalScrollMode = scrolls ? ScrollMode.Auto : ScrollMode.Disabled;
        RowsScroller.VerticalScrollBarVisibility = scrolls
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;
    }

    public bool InCard
    {
        get => (bool)GetValue(InCardProperty);
        set => SetValue(InCardProperty, value);
    }

    public ICommand? ReorderCommand
    {
        get => (ICommand?)GetValue(ReorderCommandProperty);
        set => SetValue(ReorderCommandProperty, value);
    }

    public bool IsReorderEnabled
    {
        get => (bool)GetValue(IsReorderEnabledProperty);
        set => SetValue(IsReorderEnabledProperty, value);
    }

    // A page's own empty state (title, subtitle, hint) shown instead of the
    // one-line EmptyMessage when there are no rows.
    public UIElement? EmptyState
    {
        get => (UIElement?)GetValue(EmptyStateProperty);
        set => SetValue(EmptyStateProperty, value);
    }

    // A page's own buttons for the whole table (add, export), at the end of
    // the filter bar.
    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    /// <summary>
    /// One transparent brush is shared by all instances and is returned by every card helper when
    /// InCard is false.
    /// </summary>
    private static readonly SolidColorBrush TransparentBrush =
        new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// A page count of 0 or 1 hides the pager, and 2 or more shows it.
    /// </summary>
    public Visibility PagerVisibility(int pageCount) =>
        pageCount <= 1 ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

    // Page chrome collapses when not needed (fewer than two pages, an error
    // to show), so the empty state has to take up slack or it floats at the
    // vertical centre of the card.
    public Thickness EmptyStateMargin(int itemCount, bool isLoading) =>
        itemCount == 0 && !isLoading
            ? new Thickness(0, 20, 0, 4)
            : new Thickness(0);

    public Visibility ToVisibility(bool value) =>
        value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// This depends only on whether EmptyState is null. When a page supplies its own empty state,
    /// the one-line message is always hidden.
    /// </summary>
    public Visibility EmptyMessageVisibility(UIElement? emptyState) => ToVisibility(emptyState is null);

    /// <summary>
    /// All three conditions must hold: a custom empty state, zero items and not loading. A load
    /// with zero items keeps it hidden until loading ends.
    /// </summary>
    public Visibility EmptyStateVisibility(UIElement? emptyState, int itemCount, bool isLoading) =>
        ToVisibility(emptyState is not null && itemCount == 0 && !isLoading);

    /// <summary>
    /// This string overload treats both null and empty text as hidden, so clearing ErrorMessage to
    /// the empty default collapses its display.
    /// </summary>
    public Visibility ToVisibility(string? text) =>
        string.IsNullOrEmpty(text) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

    // When the grid lives on a raised card those standalone-grid chrome colours
    // vanished against it, leaving the column header and pager bare. Inside a
    // card (InCard), they adopt the card's own surface instead; standalone
    // behaviour keeps the original transparent backgrounds.
    public Brush CardBackground(bool inCard) => inCard
        ? (Brush)Application.Current.Resources["SurfaceBrush"]
        : TransparentBrush;

    /// <summary>
    /// Like CardBackground, this looks up an application resource by key only when inCard is true.
    /// </summary>
    public Brush CardBorderBrush(bool inCard) => inCard
        ? (Brush)Application.Current.Resources["BorderBrush"]
        : TransparentBrush;

    /// <summary>
    /// The one-pixel border exists only inside a card. Standalone, the thickness is zero on top of
    /// the transparent brush.
    /// </summary>
    public Thickness CardBorderThickness(bool inCard) => inCard
        ? new Thickness(1)
        : new Thickness(0);

    private void Rows_ElementPrepared(
        ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        // Only FrameworkElement rows can carry the Tapped handler, so other prepared elements are
        // skipped and the RowElementPrepared event is not raised for them.
        if (args.Element is not FrameworkElement element)
        {
            return;
        }

        // Re-attach safety — elements can be re-prepared without an
        // intervening ElementClearing.
        element.Tapped -= RowElement_Tapped;
        // Removing the handler before adding it keeps exactly one subscription, even when the same
        // element is prepared twice.
        element.Tapped += RowElement_Tapped;

        // The event is raised after the tap hook is in place, so hosts can customise each realised
        // row.
        RowElementPrepared?.Invoke(sender, args);
    }

    /// <summary>
    /// Hosts subscribe here for per-row preparation, with the same sender and arguments the
    /// repeater passed in.
    /// </summary>
    public event TypedEventHandler<ItemsRepeater, ItemsRepeaterElementPreparedEventArgs>? RowElementPrepared;

    private void Rows_ElementClearing(
        ItemsRepeater sender, ItemsRepeaterElementClearingEventArgs args)
    {
        if (args.Element is FrameworkElement element)
        {
            // Detaching on clearing means a recycled element that is kept off-screen does not keep
            // a live tap handler.
            element.Tapped -= RowElement_Tapped;
        }
    }

    private void RowElement_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // The sender is the row element the handler was attached to, and it serves as the stopping
        // point for the button search.
        if (sender is not FrameworkElement element)
        {
            return;
        }

        // Action buttons inside the row must stay clickable themselves.
        // Walk up from the original source to the row element; if
        // any ancestor is a ButtonBase, this tap belongs to that
        // button — don't fire the row command.
        if (IsInsideButton(e.OriginalSource as DependencyObject, element))
        {
            return;
        }

        // The result is ignored here. A tap without a command, item or CanExecute permission
        // simply does nothing.
        TryRunRowCommand(element);
    }

    /// <summary>
    /// The method walks parents from the tap source up to the row and returns true at the first
    /// ButtonBase. For example, a TextBlock inside a Button inside the row returns true, while a
    /// TextBlock directly in the row reaches the row and returns false. A null source returns false
    /// at once.
    /// </summary>
    internal static bool IsInsideButton(DependencyObject? source, DependencyObject row)
    {
        // Stop at the row element — anything above it is selection
        // chrome, not a button.
        var current = source;
        // Reference equality is used so the loop stops at exactly this row instance. A source
        // outside the row climbs to the root and ends with false.
        while (current is not null && !ReferenceEquals(current, row))
        {
            if (current is ButtonBase)
            {
                return true;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Returns true only when RowCommand actually ran for the row's bound item. Every missing piece
    /// returns false without side effects.
    /// </summary>
    internal bool TryRunRowCommand(FrameworkElement element)
    {
        var command = RowCommand;
        if (command is null)
        {
            return false;
        }

        // ItemsRepeater doesn't expose per-element data context the
        // way ItemsControl does, so look up the bound item via the
        // row's index in the repeater.
        var index = Rows.GetElementIndex(element);
        // GetElementIndex gives a negative value for an element that the repeater does not report
        // as one of its items, so no item can be resolved.
        if (index < 0)
        {
            return false;
        }

        // ItemsSourceView is null when there is no source, and the null-conditional call then
        // yields null, which the next check treats as no item.
        var item = Rows.ItemsSourceView?.GetAt(index);
        if (item is null)
        {
            return false;
        }
        // The item found by index is the same argument passed to both CanExecute and Execute.
        if (!command.CanExecute(item))
        {
            return false;
        }

        command.Execute(item);
        return true;
    }

    /// <summary>
    /// These internal accessors expose the named repeater and scroller so code in the same assembly
    /// can reach them without the XAML field names.
    /// </summary>
    internal ItemsRepeater RowsRepeater => Rows;

    internal ScrollViewer RowsScrollViewer => RowsScroller;
}
