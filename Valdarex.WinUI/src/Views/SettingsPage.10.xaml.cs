using Valdarex.Ui.Core.Views.Devices;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinFile = Windows.Storage.StorageFile;

namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
    /// <summary>
    /// Versión del protocolo de sync que muestra Settings.
    /// </summary>
    public static string ProtocolVersion => "v4.4";

    /// <summary>TimeZone display del negocio.</summary>
    public static string TimezoneDisplay => "America/Havana (UTC-5)";

    public SettingsPage()
    {
        InitializeComponent();
        BusinessIconGenericPreview.Source = Valdarex.WinUI.Services.Branding.BrandImages.Generic(256);
    }

    public SettingsViewModel? ViewModel => DataContext as SettingsViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        if (ViewModel is null) return;

        // Each section host receives its own view-model from the shared VM.
        AuditContent.DataContext = ViewModel.AuditLogViewModel;
        UsersContentHost.DataContext = ViewModel.UsersViewModel;
        LicenseContentHost.DataContext = ViewModel.LicenseViewModel;

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        _ = LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
        base.OnNavigatedFrom(e);
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        Bindings.Update();
        // Audit and Users tabs hydrate only while their tab is active.
        if (ViewModel.IsAuditoriaTab)
        {
            await ViewModel.AuditLogViewModel.InitializeAsync();
        }
        if (ViewModel.IsUsuariosTab)
        {
            await ViewModel.UsersViewModel.InitializeAsync();
        }

        // The License card is brought up to date only while its tab is active.
        if (ViewModel.IsLicenciaTab)
        {
            LicenseContentHost.EnsureInitialized();
        }

        // The devices roster hydrates only while its tab is active.
        await LoadRosterAsync();
    }

    private async Task LoadRosterAsync()
    {
        var roster = ViewModel?.Roster;
        if (roster is null || !roster.CanManage)
        {
            return;
        }

        // The roster host receives its view-model regardless of the active tab;
        // the list itself loads only on the devices tab.
        RosterSection.DataContext = roster;

        if (ViewModel!.IsEquiposTab)
        {
            await roster.LoadAsync(CancellationToken.None);
        }
    }

    private void OnRevokeRosterDevice(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.Roster is null)
        {
            return;
        }

        if (sender is FrameworkElement { Tag: RosterDeviceDto dto })
        {
            ViewModel.Roster.RevokeCommand.Execute(dto);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Hydrate the tab-specific sections lazily when the active tab changes.
        if (e.PropertyName != nameof(SettingsViewModel.CurrentTab)
            || ViewModel is not { } vm)
        {
            return;
        }

        if (vm.IsAuditoriaTab)
        {
            _ = vm.AuditLogViewModel.InitializeAsync();
        }
        if (vm.IsUsuariosTab)
        {
            _ = vm.UsersViewModel.InitializeAsync();
        }
        if (vm.IsLicenciaTab)
        {
            // The card is brought up to date each time its tab becomes active.
            LicenseContentHost.EnsureInitialized();
        }
        if (vm.IsEquiposTab
            && vm.Roster is { CanManage: true } roster)
        {
            RosterSection.DataContext = roster;
            _ = roster.LoadAsync(CancellationToken.None);
        }
    }

    private void OnRestoreBackupClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        if (sender is FrameworkElement { DataContext: BackupRow row })
        {
            ViewModel.RestoreBackupCommand.Execute(row);
        }
    }

    // Hide the outer ScrollViewer when the inner page owns its own scroll container
    // -- nested scroll viewers produce two scrollbars on screen at once.
    public Visibility VisibleUnlessOwnScroll(bool auditoria, bool usuarios)
    {
        return (auditoria || usuarios) ? Visibility.Collapsed : Visibility.Visible;
    }

    // x:Bind function helpers.
    public Visibility VisibleUnless(bool hidden)
        => hidden ? Visibility.Collapsed : Visibility.Visible;

    public Visibility IsEmpty(int count)
        => count == 0 ? Visibility.Visible : Visibility.Collapsed;
}
