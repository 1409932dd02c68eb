/*
 * A WinUI user control that shows license data from a view model read from its DataContext.
 * EnsureInitialized calls the view model's Initialize and remembers that instance, so
 * IsInitialized holds only while the same instance stays the DataContext. The copy button sends
 * the fingerprint export to the Clipboard host, or else to the application-wide host.
 */
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.License;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class LicenseContent : UserControl
{
    private LicenseViewModel? _initializedFor;
    private bool _showDetails = true;

    public LicenseContent()
    {
        InitializeComponent();
        // ViewModel raises no change notification, so compiled bindings are refreshed on every
        // DataContext change.
        DataContextChanged += (_, _) =>
        {
            Bindings.Update();
        };
    }

    public LicenseViewModel? ViewModel => DataContext as LicenseViewModel;

    public IApplicationHost? Clipboard
    {
        get;
        set;
    }

    public bool ShowDetails
    {
        get => _showDetails;
        set
        {
            _showDetails = value;
            var v = value ? Visibility.Visible : Visibility.Collapsed;
            CustomerExpiresGrid.Visibility = v;
            FeaturesPanel.Visibility = v;
        }
    }

    public void EnsureInitialized()
    {
        var vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        vm.Initialize();
        _initializedFor = vm;
        Bindings.Update();
    }

    /// <summary>
    /// Swapping in a different view model makes this false until EnsureInitialized runs again.
    /// </summary>
    public bool IsInitialized => _initializedFor is not null && ReferenceEquals(_initializedFor, ViewModel);

    private void OnCopyFingerprintClick(object sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        // If neither host exists, the copy is silently skipped.
        var host = Clipboard ?? WinUiApplicationHost.Current;
        if (host is null)
        {
            return;
        }

        host.CopyToClipboard(vm.FingerprintExport);
    }

    /// <summary>
    /// True collapses, false shows.
    /// </summary>
    public Visibility VisibleWhenNot(bool value)
    {
        return value ? Visibility.Collapsed : Visibility.Visible;
    }
}
