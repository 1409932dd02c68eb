/*
 * Settings page code-behind that wires the settings view model's sub-panels to their hosts and
 * loads each panel only when its tab is active. When the page is navigated to, it sets the audit,
 * users and licence DataContexts, subscribes to the view model's PropertyChanged and starts
 * loading without awaiting. After that, every CurrentTab change starts the newly active panel's
 * initialization. The handler is removed when the page is navigated away from, so tab changes made
 * elsewhere do not reach a page that is gone.
 */
using Valdarex.WinUI.Controls;
using Valdarex.Ui.Core.Views.Devices;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Services.Branding;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

// Settings page (SettingsPage.xaml): each tab shows one section of the settings.
public sealed partial class SettingsPage : ViewModelPage
{
    // Fixed business timezone shown read-only.
    public static string TimezoneDisplay => "America/Havana (UTC-5)";

    public SettingsPage()
    {
        InitializeComponent();

        BusinessIconGenericPreview.Source = BrandImages.Generic(256);
    }

    /// <summary>
    /// Null whenever DataContext is not a SettingsViewModel, which is why every handler checks it
    /// first.
    /// </summary>
    public SettingsViewModel? ViewModel => DataContext as SettingsViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Re-evaluates the compiled x:Bind bindings against the DataContext the page now has.
        Bindings.Update();
        if (ViewModel is null) return;

        AuditContent.DataContext = ViewModel.AuditLogViewModel;
        UsersContentHost.DataContext = ViewModel.UsersViewModel;
        LicenseContentHost.DataContext = ViewModel.LicenseViewModel;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Not awaited, so navigation completes while loading continues.
        _ = LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        if (ViewModel is not null)
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        base.OnNavigatedFrom(e);
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null) return;
        // If the audit tab is open on arrival, its log loads before the main initialization. The
        // flag stops a second load: audit open at start means one early load, while a tab that
        // only becomes audit during initialization loads afterwards.
        var auditFirst = ViewModel.IsAuditoriaTab;
        if (auditFirst)
            await ViewModel.AuditLogViewModel.InitializeAsync();
        await ViewModel.InitializeAsync();
        Bindings.Update();
        if (ViewModel.IsAuditoriaTab && !auditFirst)
            await ViewModel.AuditLogViewModel.InitializeAsync();
        if (ViewModel.IsUsuariosTab)
            await ViewModel.UsersViewModel.InitializeAsync();
        if (ViewModel.IsLicenciaTab)
            LicenseContentHost.EnsureInitialized();
        // Always called, but the roster is only fetched when the devices tab is open.
        await LoadRosterAsync();
    }

    // The roster (trusted devices) refreshes whenever its tab is opened.
    private async Task LoadRosterAsync()
    {
        var roster = ViewModel?.Roster;
        // Without manage rights the section never receives a DataContext.
        if (roster is null || !roster.CanManage) return;
        RosterSection.DataContext = roster;
        if (ViewModel!.IsEquiposTab)
            await roster.LoadAsync();
    }

    // Revoke a roster device (the row's button carries the device through Tag).
    private void OnRevokeRosterDevice(object sender, RoutedEventArgs e)
    {
        var roster = ViewModel?.Roster;
        if (roster is null) return;
        // A Tag that is not a RosterDeviceDto is ignored.
        var device = (sender as FrameworkElement)?.Tag as RosterDeviceDto;
        if (device is not null) roster.RevokeCommand.Execute(device);
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SettingsViewModel.CurrentTab)) return;
        var vm = ViewModel;
        if (vm is null) return;
        // Each switch back to a tab calls InitializeAsync again, without awaiting it.
        if (vm.IsAuditoriaTab)
            _ = vm.AuditLogViewModel.InitializeAsync();
        if (vm.IsUsuariosTab)
            _ = vm.UsersViewModel.InitializeAsync();
        if (vm.IsLicenciaTab)
            LicenseContentHost.EnsureInitialized();
        if (vm.IsEquiposTab)
        {
            var roster = vm.Roster;
            if (roster is not null && roster.CanManage)
            {
                RosterSection.DataContext = roster;
                _ = roster.LoadAsync();
            }
        }
    }

    private void OnRestoreBackupClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        // Backup rows carry their item through DataContext, not Tag.
        var backup = (sender as FrameworkElement)?.DataContext as BackupRow;
        if (backup is not null) ViewModel.RestoreBackupCommand.Execute(backup);
    }

    /// <summary>
    /// Collapsed when either the audit flag or the users flag is true.
    /// </summary>
    public Visibility VisibleUnlessOwnScroll(bool auditoria, bool usuarios) =>
        auditoria || usuarios ? Visibility.Collapsed : Visibility.Visible;
    public Visibility VisibleUnless(bool hidden) => hidden ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Visible only for a count of zero, for example an empty list.
    /// </summary>
    public Visibility IsEmpty(int count) => count == 0 ? Visibility.Visible : Visibility.Collapsed;
}
