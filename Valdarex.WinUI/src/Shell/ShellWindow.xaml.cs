/*
 * Binds a ShellViewModel to the window's controls: the sidebar, the title strip, the drawer host
 * and the two scrims. The constructor subscribes to the view model's PropertyChanged event and
 * routes each watched property to one Apply or Update method. It then calls those methods once
 * itself, because the events only report later changes. The sidebar selection and the location
 * picker both sync in two directions, and the two bool guards stop programmatic writes from coming
 * back as user actions. Internal properties expose the named controls to the rest of the assembly.
 */
using Valdarex.Ui.Core.Services;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.Ui.Core.Views.Search;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Shell;
using CommunityToolkit.Mvvm.ComponentModel;
using WinRT.Interop;
using WinUIInput = Microsoft.UI.Xaml.Input;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;

namespace Valdarex.WinUI.Shell;

// The window chrome: a NavigationView sidebar, a title strip with search,
// location picker and chips, and a content area with one shared frame plus
// the drawer host.
public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// Single source of the state the window shows; the Apply methods re-read it on each call
    /// instead of caching values.
    /// </summary>
    private readonly ShellViewModel _shell;
    private readonly WinUiNavigationService _navigation;
    /// <summary>
    /// Assigned once in the constructor; its metrics size the title strip and its right margin.
    /// </summary>
    private readonly TitleBarHelper _titleBar;

    // Re-entrancy guards for the nav selection and the location picker.
    private bool _syncingSelection;
    private bool _syncingLocation;

    /// <summary>
    /// Order matters here. InitializeComponent creates every named control used below. The
    /// navigation service gets the frame and the shell before Initialize mounts the default page.
    /// The Apply calls at the end show state that no event has reported yet.
    /// </summary>
    public ShellWindow(ShellViewModel shell, WinUiNavigationService navigation, WinUiThemeService theme, ILocalizationService localization, DrawerWidthStore drawerWidths, GlobalSearchViewModel search)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(localization);

        _shell = shell;
        _navigation = navigation;

        InitializeComponent();

        // Detach the shell when the window closes.
        Closed += (_, _) => shell.Detach();

        WindowTitles.Apply(this, localization);
        WindowIcon.Apply(this);

        // Only one name can match per event. An event with a null or empty property name matches
        // none of the checks, so a blanket refresh updates nothing here.
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.PendingPaymentsCount))
            {
                UpdatePendingPaymentsBadge();
            }
            if (e.PropertyName == nameof(ShellViewModel.ActiveSection))
            {
                SelectEntryFor(shell.ActiveSection);
            }
            if (e.PropertyName == nameof(ShellViewModel.IsNavigationLocked))
            {
                ApplyNavigationLock();
            }
            if (e.PropertyName == nameof(ShellViewModel.ShowsMenu))
            {
                ApplyMenuVisibility();
            }
            if (e.PropertyName == nameof(ShellViewModel.CanGlobalSearch))
            {
                ApplySearchVisibility();
            }
        };
        // The handler above fires only on later changes, so the current count is shown now.
        UpdatePendingPaymentsBadge();

        // Bindings inside the root grid resolve against the shell view model.
        RootGrid.DataContext = shell;

        // Returns early when the shell has no Viewing model, so the picker stays unbound.
        WireLocationPicker(shell);

        search.Attach(shell);
        TitleSearch.Attach(search);
        Closed += (_, _) => search.Dispose();

        // Ctrl+K focuses the ONE bar global search lives behind.
        var globalSearchAccelerator = new WinUIInput.KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.K,
            Modifiers = Windows.System.VirtualKeyModifiers.Control,
        };
        // The accelerator stays registered while search is hidden. Checking CanGlobalSearch when
        // it fires leaves Ctrl+K unhandled in that case.
        globalSearchAccelerator.Invoked += (_, args) =>
        {
            if (!_shell.CanGlobalSearch)
            {
                return;
            }
            TitleSearch.FocusInput();
            args.Handled = true;
        };
        // Added to the root grid so the shortcut is available wherever focus sits under it.
        RootGrid.KeyboardAccelerators.Add(globalSearchAccelerator);

        // Widths at which the sidebar switches to its compact and expanded
        // display modes.
        Nav.CompactModeThresholdWidth = 900;
        // For example, at 850 wide the pane is minimal, at 1000 compact and at 1300 or more
        // expanded. Because the minimum window width is 800, the minimal range can be reached.
        Nav.ExpandedModeThresholdWidth = 1300;

        Drawer.FloatingChanged += (_, _) => OnDrawerFloatingChanged();
        // The returned task is discarded, so the save runs fire-and-forget. Failures are absorbed
        // inside SaveDrawerWidthAsync.
        Drawer.WidthPreferenceChanged += (key, width) => SaveDrawerWidthAsync(drawerWidths, key, width);
        // Not awaited. The drawer keeps its default widths until the stored ones arrive.
        _ = LoadDrawerWidthsAsync(drawerWidths);
        theme.RegisterRoot(RootGrid);

        WindowSizing.ApplyMinimumSize(this, 800, 600);

        // The controls are passed as a factory delegate, so each call builds a new array of the
        // strip's interactive controls.
        _titleBar = TitleBarHelper.Attach(
            this,
            RootGrid,
            theme,
            () => new FrameworkElement[] { TitleSearch, TitleLocationPicker, TitleLocationFixed, TitleBillCounter, TitleRateChip, TitleUserChip });

        // Keep the strip as tall as the caption band and clear of the
        // caption buttons.
        _titleBar.MetricsChanged += (_, _) =>
        {
            TitleStrip.Height = _titleBar.HeightDip;
            // The extra 16 keeps a gap before the caption buttons. For example, a right inset of
            // 138 gives a right margin of 154.
            TitleRight.Margin = new Thickness(0, 0, _titleBar.RightInsetDip + 16, 0);
        };

        _navigation.SetFrame(new FrameNavigationTarget(ContentFrame));
        // Give the navigation service its shell.
        _navigation.SetShell(shell);

        // Load + mount the default section's page into the content host.
        _shell.Initialize();
        // Highlights the starting section directly, whether or not Initialize raised an
        // ActiveSection change.
        SelectEntryFor(_shell.ActiveSection);

        MyAccountItem.Command = _shell.OpenAccountCommand;
        LogoutItem.Command = _shell.LogoutCommand;
        // Switch-business lives in the chip's submenu; hide it for a
        // single-business account (Businesses is null then). Refreshed each
        // time the menu opens so the current business is checked.
        SwitchBusinessItem.Visibility = _shell.Businesses is null ? Visibility.Collapsed : Visibility.Visible;
        // Opening fires on every open, whether the menu came from the pane chip or from the title
        // chip.
        UserMenu.Opening += (_, _) => FillBusinessMenu();

        // The chip's labels show only while the pane is open.
        Nav.RegisterPropertyChangedCallback(
            NavigationView.IsPaneOpenProperty,
            (_, _) => UpdateUserChipForPane());
        // The callback only fires on later pane changes, so the first state is set here.
        UpdateUserChipForPane();

        // Both are applied once here because their change events only report later updates.
        ApplyMenuVisibility();
        ApplySearchVisibility();
        // IsNavigationLocked is not raised from the ctor, so apply the
        // initial state here.
        ApplyNavigationLock();
    }

    private void ApplySearchVisibility()
    {
        TitleSearch.Visibility = _shell.CanGlobalSearch ? Visibility.Visible : Visibility.Collapsed;
    }

    // With the pane hidden, the title-bar chip is the way into the account
    // menu.
    private void ApplyMenuVisibility()
    {
        var visible = _shell.ShowsMenu;
        Nav.IsPaneVisible = visible;
        TitleUserChip.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnTitleUserChipClick(object sender, RoutedEventArgs e)
    {
        // Shows the same UserMenu that the pane chip owns. Its Opening handler therefore refills
        // the business list from either entry point.
        UserMenu.ShowAt(TitleUserChip);
    }

    // Disables every route out of the current screen while the lock holds.
    private void ApplyNavigationLock()
    {
        var locked = _shell.IsNavigationLocked;
        // Includes the footer items so Settings locks too. OfType skips any entry that is not a
        // NavigationViewItem.
        foreach (var item in NavigationPane.MenuItems.Concat(NavigationPane.FooterMenuItems).OfType<NavigationViewItem>())
        {
            item.IsEnabled = !locked;
        }

        // Any other route into a switch, a module page or the session.
        UserChip.IsEnabled = !locked;
        TitleUserChip.IsEnabled = !locked;
        TitleRateChip.IsEnabled = !locked;
        TitleLocationPicker.IsEnabled = !locked;
        TitleSearch.IsEnabled = !locked;
        // ModalScrim sits at ZIndex 2, above the page and the drawer scrim. The drawer sits at 3,
        // so it stays usable above the veil.
        ModalScrim.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;

        // The drawer scrim depends on the lock too.
        OnDrawerFloatingChanged();
    }

    // Refilled on every open so the current business is checked.
    private void FillBusinessMenu()
    {
        var switcher = _shell.Businesses;
        if (switcher is null)
        {
            return;
        }

        // Refreshed before reading, so IsCurrent reflects the business that is active now.
        switcher.Refresh();

        // Clearing first stops items from earlier openings from piling up.
        SwitchBusinessItem.Items.Clear();
        foreach (var option in switcher.Businesses)
        {
            // Each option becomes a radio item in one shared group. Its CommandParameter is the
            // option object itself.
            var item = new RadioMenuFlyoutItem
            {
                Text = option.Name,
                GroupName = "Businesses",
                IsChecked = option.IsCurrent,
                Command = _shell.SwitchBusinessCommand,
                CommandParameter = option,
            };
            SwitchBusinessItem.Items.Add(item);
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
        UserChipText.Visibility = Nav.IsPaneOpen
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    internal TitleBarHelper TitleBar => _titleBar;

    // Controls in the title strip.
    internal FrameworkElement RateChipInStrip => TitleRateChip;
    internal Button BillCounterButton => TitleBillCounter;
    internal GlobalSearchBox SearchInStrip => TitleSearch;
    internal ComboBox LocationPickerInStrip => TitleLocationPicker;

    internal FrameworkElement LocationFixedInStrip => TitleLocationFixed;

    // ─── TITLE-BAR LOCATION PICKER ────────────────────────────────────────────
    // Mirrors the shell's viewing location. OnTitleLocationChanged's
    // re-entrancy guard is what keeps these writes from echoing back as user
    // selections.
    private void WireLocationPicker(ShellViewModel shell)
    {
        var viewing = shell.Viewing;
        if (viewing is null)
        {
            return;
        }

        // Bound once to the live Options collection. Later changes to that collection trigger a
        // resync rather than a rebind.
        TitleLocationPicker.ItemsSource = viewing.Options;

        void Resync()
        {
            // The finally block clears the guard even if a setter throws. Otherwise the picker
            // would ignore every later user pick.
            _syncingLocation = true;
            try
            {
                TitleLocationPicker.Visibility = viewing.ShowPicker ? Visibility.Visible : Visibility.Collapsed;
                TitleLocationFixed.Visibility = viewing.ShowFixed ? Visibility.Visible : Visibility.Collapsed;
                TitleLocationFixedText.Text = viewing.FixedLabel;
                // Assigns only when Selected differs, is non-null and is present in Options. A
                // null or removed Selected leaves the picker's current item in place.
                if (!ReferenceEquals(TitleLocationPicker.SelectedItem, viewing.Selected)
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

        // Resync is queued on the window's dispatcher rather than run inline, so changes raised
        // off the UI thread or mid-update apply afterwards. A failed enqueue is ignored.
        viewing.PropertyChanged += (_, _) => DispatcherQueue.TryEnqueue(Resync);
        viewing.Options.CollectionChanged += (_, _) => DispatcherQueue.TryEnqueue(Resync);
        // The first sync runs immediately, so the picker is correct before any event arrives.
        Resync();
    }

    private void OnTitleLocationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLocation || _shell.Viewing is not { } viewing)
        {
            return;
        }
        // A cleared selection leaves the viewing location unchanged.
        if (TitleLocationPicker.SelectedItem is LocationFilterOption choice)
        {
            viewing.Selected = choice;
        }
    }

    internal FrameworkElement TitleStripElement => TitleStrip;
    internal NavigationView NavigationPane => Nav;

    // The pane's account chip and its popup menu.
    internal Button UserChipButton => UserChip;
    internal Button TitleUserChipButton => TitleUserChip;
    internal FrameworkElement UserChipLabels => UserChipText;
    internal MenuFlyout AccountMenu => UserMenu;

    private async Task LoadDrawerWidthsAsync(DrawerWidthStore store)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where SetRemembered touches the
            // drawer control.
            Drawer.SetRemembered(await store.LoadAsync().ConfigureAwait(true));
        }
        catch (Exception)
        {
            // The host keeps its default widths.
        }
    }

    private static async Task SaveDrawerWidthAsync(DrawerWidthStore store, string key, double? width)
    {
        try
        {
            // Nothing after the await touches UI, so the thread it resumes on does not matter.
            await store.SaveAsync(key, width);
        }
        catch (Exception)
        {
            // The width still applies to this session.
        }
    }

    private void OnContentAreaSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Every resize of the content area reports its new width to the drawer host.
        Drawer.AvailableWidth = e.NewSize.Width;
    }

    private void OnDrawerFloatingChanged()
    {
        var floating = Drawer.IsFloating;
        // For example, a floating drawer while unlocked shows the drawer scrim. A floating drawer
        // while locked hides it, because ModalScrim already covers the area.
        var covered = floating && !_shell.IsNavigationLocked;

        // Floating spans both columns; docked sits in the second one.
        Grid.SetColumn(Drawer, floating ? 0 : 1);
        Grid.SetColumnSpan(Drawer, floating ? 2 : 1);

        // The drawer scrim shows for a floating drawer unless the modal scrim
        // is already up.
        DrawerScrim.Visibility = covered ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnScrimTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        CloseTopDrawerFromScrim();
        // Marked handled so the tap ends at the scrim.
        e.Handled = true;
    }

    // Closes the top drawer, as a tap on the scrim does.
    internal void CloseTopDrawerFromScrim()
    {
        // The command's CanExecute decides; when no drawer can close, nothing happens.
        if (_shell.CloseDrawerCommand.CanExecute(null))
        {
            _shell.CloseDrawerCommand.Execute(null);
        }
    }

    internal DrawerHost DrawerPanel => Drawer;

    internal Rectangle Scrim => DrawerScrim;
    internal Rectangle ModalVeil => ModalScrim;
    internal Frame PageFrame => ContentFrame;

    internal Grid SharedArea => ContentArea;

    private void UpdatePendingPaymentsBadge()
    {
        var count = _shell.PendingPaymentsCount;
        PendingPaymentsBadge.Value = count;
        // A count of 0 hides the badge; a count of 3 shows it with 3.
        PendingPaymentsBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Highlights the sidebar entry for a section without navigating again.
    private void SelectEntryFor(string section)
    {
        // Tags are compared ordinally and case-sensitively. An unknown section yields null, which
        // clears the highlight.
        var match = NavigationPane.MenuItems
            .Concat(NavigationPane.FooterMenuItems)
            .OfType<NavigationViewItem>()
            .FirstOrDefault(i => string.Equals(i.Tag as string, section, StringComparison.Ordinal));
        // Returning early avoids raising SelectionChanged for a selection that is already set.
        if (ReferenceEquals(NavigationPane.SelectedItem, match))
        {
            return;
        }

        // Suppresses OnSelectionChanged, so a highlight set in code does not navigate again. The
        // finally block clears the flag even on exceptions.
        _syncingSelection = true;
        try
        {
            NavigationPane.SelectedItem = match;
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    /// <summary>The section whose NavigationView entry is checked, or null.</summary>
    internal string? HighlightedSection =>
        (NavigationPane.SelectedItem as NavigationViewItem)?.Tag as string;

    private void OnSelectionChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        if (_syncingSelection)
        {
            return;
        }

        // Ignores cleared selections, which arrive with no item.
        if (args.SelectedItem is not NavigationViewItem)
        {
            return;
        }

        // While locked, put the selection back instead of navigating.
        if (_shell.IsNavigationLocked)
        {
            // Restores the previous highlight through SelectEntryFor. Its guard keeps the restore
            // from re-entering this handler.
            SelectEntryFor(_shell.ActiveSection);
            return;
        }

        // Maps sidebar tags to the view model's navigation. Inventory and customers call methods
        // instead of commands. An unknown tag matches no case and navigates nowhere.
        switch ((args.SelectedItem as NavigationViewItem)?.Tag as string)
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
            case "inventory":
                _shell.NavigateToInventory();
                break;
            case "customers":
                _shell.NavigateToCustomersSection();
                break;
            case "costsheets":
                _shell.NavigateToCostSheetsCommand.Execute(null);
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
