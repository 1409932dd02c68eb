/*
 * Ties the page to the view model found in its DataContext and serves static helpers to the row
 * template. Navigating to the page refreshes its bindings and starts loading without waiting, then
 * refreshes them again once the view model has initialized.
 */
using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Threading.Tasks;

namespace Valdarex.WinUI.Views;

public sealed partial class ProductControlPage
{
    /// <summary>
    /// Each constructor call overwrites this, so it refers to the last page created.
    /// </summary>
    private static ProductControlPage? _current;

    public ProductControlPage()
    {
        InitializeComponent();
        _current = this;
    }

    public ProductControlViewModel? ViewModel => DataContext as ProductControlViewModel;

    // x:Bind helpers: brush/visibility resolution for the typed row bindings.
    public static Microsoft.UI.Xaml.Media.Brush? StateBrush(ExpiryState state) =>
        (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[state switch
        {
            ExpiryState.Expired => "DangerBrush",
            ExpiryState.Soon => "WarningDarkBrush",
            _ => "TextPrimaryBrush",
        }];

    /// <summary>
    /// Static x:Bind functions get no page instance, so the edit permission is read through
    /// _current; the button is collapsed when there is no page or view model.
    /// </summary>
    public static Visibility CanEditVisibility() =>
        _current?.ViewModel?.CanEditDates == true
            ? Visibility.Visible
            : Visibility.Collapsed;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // ViewModel raises no change notification, so the bindings are re-evaluated by hand once
        // DataContext is in place.
        Bindings.Update();
        _ = LoadAsync();
    }

    internal void OnEditDatesClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null
            && (sender as FrameworkElement)?.Tag is ProductControlRow row)
        {
            ViewModel.EditDatesCommand.Execute(row);
        }
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
        // Runs again after initialization so the values it loaded reach the bound controls.
        Bindings.Update();
    }
}
