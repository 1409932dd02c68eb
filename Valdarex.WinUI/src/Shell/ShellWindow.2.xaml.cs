/*
 * Hosts the application shell and keeps the navigation pane, the title strip, the account menu and
 * the side drawer in step with ShellViewModel. View-model property changes update the
 * pending-payments badge, the highlighted pane entry and the navigation lock, and user selections
 * in the pane or the location picker go back to the view model. Two flags mark the moments when
 * code itself changes a selection, so those changes are not read back as user input. The
 * constructor calls InitializeComponent before it touches any named element, and it hands the
 * frame and the shell to the navigation service before it calls _shell.Initialize.
 */
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;

namespace Valdarex.WinUI.Shell;

public sealed partial class ShellWindow : Window
{
    private readonly ShellViewModel _shell;
    private readonly WinUiNavigationService _navigation;
    private readonly TitleBarHelper _titleBar;
    /// <summary>
    /// True only while SyncLocationPicker is writing to the picker. OnTitleLocationChanged checks
    /// it so that those writes are not copied back into Viewing.Selected.
    /// </summary>
    private bool _syncingLocation;
    /// <summary>
    /// True only while SelectEntryFor sets Nav.SelectedItem. OnSelectionChanged checks it so that
    /// highlighting the active section does not run a navigation command again.
    /// </summary>
    private bool _syncingSelection;

    public ShellWindow(
        ShellViewModel shell,
        WinUiNavigationService navigation,
        WinUiThemeService theme,
        ILocalizationService localization,
        DrawerWidthStore drawerWidths)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(localization);

        _shell = shell;
        _navigation = navigation;
        InitializeComponent();

        // Detaches the view model when the window closes.
        Closed += (_, _) => shell.Detach();

        WindowTitles.Apply(this, localization);
        WindowIcon.Apply(this);

        // Each property name leads to at most one update. A change with any other name, or with a
        // null name, updates nothing.
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.PendingPaymentsCount))
                UpdatePendingPaymentsBadge();
            if (e.PropertyName == nameof(ShellViewModel.ActiveSection))
                SelectEntryFor(shell.ActiveSection);
            if (e.PropertyName == nameof(ShellViewModel.IsNavigationLocked))
                ApplyNavigationLock();
        };
        // The handler only reacts to later changes, so the badge is set once here for the current
        // count.
        UpdatePendingPaymentsBadge();

        RootGrid.DataContext = shell;
        WireLocationPicker(shell);

        // With these thresholds the pane is minimal below 900 effective pixels wide, compact from
        // 900 up to 1299, and expanded from 1300 up.
        Nav.CompactModeThresholdWidth = 900;
        Nav.ExpandedModeThresholdWidth = 1300;

        Drawer.FloatingChanged += (_, _) => OnDrawerFloatingChanged();
        // The save is not awaited. SaveDrawerWidthAsync discards any failure, so a failed save
        // does not reach the event raiser.
        Drawer.WidthPreferenceChanged += (key, width) => _ = SaveDrawerWidthAsync(drawerWidths, key, width);
        // The load runs while construction continues. Remembered widths reach the drawer only when
        // the load completes.
        _ = LoadDrawerWidthsAsync(drawerWidths);

        theme.RegisterRoot(RootGrid);
        WindowSizing.ApplyMinimumSize(this, 800, 600);

        _titleBar = TitleBarHelper.Attach(
            this,
            RootGrid,
            theme,
            () => [TitleLocationPicker, TitleLocationFixed, TitleRateChip],
            null);
        // The strip height follows the title bar. The right margin clears the caption inset plus
        // 16, so an inset of 138 gives a margin of 154.
        _titleBar.MetricsChanged += (_, _) =>
        {
            TitleStrip.Height = _titleBar.HeightDip;
            TitleRight.Margin = new Thickness(0, 0, _titleBar.RightInsetDip + 16, 0);
        };

        _navigation.SetFrame(new FrameNavigationTarget(ContentFrame));
        _navigation.SetShell(shell);
        // Initialize runs only after the navigation service has both its frame and the shell.
        // Afterwards the pane highlights whatever ActiveSection holds.
        _shell.Initialize();
        SelectEntryFor(_shell.ActiveSection);

        MyAccountItem.Command = _shell.OpenAccountCommand;
        LogoutItem.Command = _shell.LogoutCommand;
        // The switch item is hidden when there is no switcher. Its items are rebuilt each time the
        // menu opens.
        SwitchBusinessItem.Visibility = _shell.Businesses is null ? Visibility.Collapsed : Visibility.Visible;
        UserMenu.Opening += (_, _) => FillBusinessMenu();

        Nav.RegisterPropertyChangedCallback(NavigationView.IsPaneOpenProperty, (_, _) => UpdateUserChipForPane());
        UpdateUserChipForPane();
        // Applies the initial lock state, which also sets the modal veil and the drawer scrim.
        ApplyNavigationLock();
    }

    internal TitleBarHelper TitleBar => _titleBar;
    internal FrameworkElement RateChipInStrip => TitleRateChip;
    internal ComboBox LocationPickerInStrip => TitleLocationPicker;
    internal FrameworkElement LocationFixedInStrip => TitleLocationFixed;
    internal FrameworkElement TitleStripElement => TitleStrip;
    internal NavigationView NavigationPane => Nav;
    internal Button UserChipButton => UserChip;
    internal FrameworkElement UserChipLabels => UserChipText;
    internal MenuFlyout AccountMenu => UserMenu;
    internal DrawerHost DrawerPanel => Drawer;
    internal Rectangle Scrim => DrawerScrim;
    internal Rectangle ModalVeil => ModalScrim;
    internal Frame PageFrame => ContentFrame;
    internal Grid SharedArea => ContentArea;

    /// <summary>
    /// Null when nothing is selected or when the selected entry's tag is not a string.
    /// </summary>
    internal string? HighlightedSection => (Nav.SelectedItem as NavigationViewItem)?.Tag as string;

    /// <summary>
    /// Main items come first, then footer items. Elements that are not NavigationViewItem are
    /// skipped.
    /// </summary>
    private IEnumerable<NavigationViewItem> AllEntries() =>
        Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>();

    /// <summary>
    /// Locking disables every pane entry, the user chip, the rate chip and the location picker, and
    /// shows the modal veil. The final call recomputes the drawer scrim, which stays hidden while
    /// locked.
    /// </summary>
    private void ApplyNavigationLock()
    {
        bool locked = _shell.IsNavigationLocked;
        foreach (var entry in AllEntries())
            entry.IsEnabled = !locked;

        UserChip.IsEnabled = !locked;
        TitleRateChip.IsEnabled = !locked;
        TitleLocationPicker.IsEnabled = !locked;
        ModalScrim.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        OnDrawerFloatingChanged();
    }

    /// <summary>
    /// Refreshes the switcher and rebuilds the submenu from scratch. It adds one radio item per
    /// business in a shared group, so only one appears checked, then a separator and a "new
    /// business" item.
    /// </summary>
    private void FillBusinessMenu()
    {
        var switcher = _shell.Businesses;
        if (switcher is null)
            return;

        switcher.Refresh();
        SwitchBusinessItem.Items.Clear();
        foreach (var business in switcher.Businesses)
        {
            SwitchBusinessItem.Items.Add(new RadioMenuFlyoutItem
            {
                Text = business.Name,
                GroupName = "Businesses",
                IsChecked = business.IsCurrent,
                Command = _shell.SwitchBusinessCommand,
                CommandParameter = business,
            });
        }

        SwitchBusinessItem.Items.Add(new MenuFlyoutSeparator());
        SwitchBusinessItem.Items.Add(new MenuFlyoutItem
        {
            Text = StrExtension.Localization?.Get("Str_Business_New") ?? "Str_Business_New",
            Command = _shell.NewBusinessCommand,
        });
    }

    private void UpdateUserChipForPane()
    {
        UserChipText.Visibility = Nav.IsPaneOpen ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// With no Viewing object the picker is left unbound and unsynced. Every property or collection
    /// change queues a full resync on the window's dispatcher.
    /// </summary>
    private void WireLocationPicker(ShellViewModel shell)
    {
        var viewing = shell.Viewing;
        if (viewing is null)
            return;

        TitleLocationPicker.ItemsSource = viewing.Options;
        viewing.PropertyChanged += (_, _) => DispatcherQueue.TryEnqueue(() => SyncLocationPicker(viewing));
        viewing.Options.CollectionChanged += (_, _) => DispatcherQueue.TryEnqueue(() => SyncLocationPicker(viewing));
        SyncLocationPicker(viewing);
    }

    private void SyncLocationPicker(ViewingLocation viewing)
    {
        _syncingLocation = true;
        try
        {
            TitleLocationPicker.Visibility = viewing.ShowPicker ? Visibility.Visible : Visibility.Collapsed;
            TitleLocationFixed.Visibility = viewing.ShowFixed ? Visibility.Visible : Visibility.Collapsed;
            TitleLocationFixedText.Text = viewing.FixedLabel;

            // The picker is moved only when the selection differs, is not null and is still among
            // the options. Otherwise the picker keeps its current item.
            if (TitleLocationPicker.SelectedItem != viewing.Selected
                && viewing.Selected is not null
                && viewing.Options.Contains(viewing.Selected))
            {
                TitleLocationPicker.SelectedItem = viewing.Selected;
            }
        }
        finally
        {
            _syncingLocation = false;
        }
    }

    private void OnTitleLocationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLocation)
            return;

        var viewing = _shell.Viewing;
        if (viewing is null)
            return;

        // Selections that are not a LocationFilterOption, such as null, leave Viewing unchanged.
        if (TitleLocationPicker.SelectedItem is LocationFilterOption option)
            viewing.Selected = option;
    }

    /// <summary>
    /// Drawer is read before the await. Any failure is discarded and leaves the drawer without
    /// remembered widths.
    /// </summary>
    private async Task LoadDrawerWidthsAsync(DrawerWidthStore store)
    {
        try
        {
            var drawer = Drawer;
            var widths = await store.LoadAsync(default);
            drawer.SetRemembered(widths);
        }
        catch (Exception)
        {
        }
    }

    private static async Task SaveDrawerWidthAsync(DrawerWidthStore store, string key, double? width)
    {
        try
        {
            await store.SaveAsync(key, width, default);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Tells the drawer how much width the content area has.
    /// </summary>
    private void OnContentAreaSizeChanged(object sender, SizeChangedEventArgs e)
    {
        Drawer.AvailableWidth = e.NewSize.Width;
    }

    /// <summary>
    /// A floating drawer spans columns 0 and 1, and a docked drawer sits in column 1 alone. The
    /// scrim is shown only while the drawer floats and navigation is not locked.
    /// </summary>
    private void OnDrawerFloatingChanged()
    {
        bool floating = Drawer.IsFloating;
        Grid.SetColumn(Drawer, floating ? 0 : 1);
        Grid.SetColumnSpan(Drawer, floating ? 2 : 1);
        DrawerScrim.Visibility = floating && !_shell.IsNavigationLocked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnScrimTapped(object sender, TappedRoutedEventArgs e)
    {
        CloseTopDrawerFromScrim();
        // Marks the tap handled so it goes no further after closing the drawer.
        e.Handled = true;
    }

    internal void CloseTopDrawerFromScrim()
    {
        // Checks CanExecute first, so the command runs only when the view model allows it.
        if (_shell.CloseDrawerCommand.CanExecute(null))
            _shell.CloseDrawerCommand.Execute(null);
    }

    private void UpdatePendingPaymentsBadge()
    {
        int count = _shell.PendingPaymentsCount;
        PendingPaymentsBadge.Value = count;
        // A count of 0 hides the badge, and a count of 3 shows it with 3.
        PendingPaymentsBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SelectEntryFor(string section)
    {
        // Tags are compared ordinally. When no entry matches, entry is null and the pane selection
        // is cleared.
        var entry = AllEntries()
            .FirstOrDefault(i => string.Equals(i.Tag as string, section, StringComparison.Ordinal));

        // Skips the assignment when the entry is already selected, so no selection change is
        // raised.
        if (Nav.SelectedItem == entry)
            return;

        _syncingSelection = true;
        try
        {
            Nav.SelectedItem = entry;
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    private void OnSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (_syncingSelection)
            return;

        if (args.SelectedItem is not NavigationViewItem item)
            return;

        // While locked, the user's pick is undone by reselecting the active section, and no
        // command runs.
        if (_shell.IsNavigationLocked)
        {
            SelectEntryFor(_shell.ActiveSection);
            return;
        }

        // Each known tag runs its navigation command without a CanExecute check. An unknown tag
        // runs nothing.
        switch (item.Tag as string)
        {
            case "dashboard":
                _shell.NavigateToDashboardCommand.Execute(null);
                break;
            case "pos":
                _shell.NavigateToPosCommand.Execute(null);
                break;
            case "reports":
                _shell.NavigateToReportsCommand.Execute(null);
                break;
            case "reports-hub":
                _shell.NavigateToReportsHubCommand.Execute(null);
                break;
            case "products":
                _shell.NavigateToCatalogCommand.Execute(null);
                break;
            case "transfers":
                _shell.NavigateToTransfersCommand.Execute(null);
                break;
            case "expenses":
                _shell.NavigateToExpensesCommand.Execute(null);
                break;
            case "orders":
                _shell.NavigateToOrdersCommand.Execute(null);
                break;
            case "customers":
                _shell.NavigateToCustomersCommand.Execute(null);
                break;
            case "costsheets":
                _shell.NavigateToCostSheetsCommand.Execute(null);
                break;
            case "purchases":
                _shell.NavigateToPurchasesCommand.Execute(null);
                break;
            case "nomenclators":
                _shell.NavigateToNomenclatorsCommand.Execute(null);
                break;
            case "settings":
                _shell.NavigateToSettingsCommand.Execute(null);
                break;
        }
    }
}
