/*
 * Shows the data of a ProductControlViewModel taken from the page's DataContext. The constructor
 * records the newest page in a static field, so that static helpers such as CanEditVisibility can
 * reach its view model. On navigation, bindings are refreshed, then the view model is initialized
 * and bindings are refreshed again.
 */
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Views;

/// <summary>XAML view over ProductControlViewModel.</summary>
public sealed partial class ProductControlPage : ViewModelPage
{
    /// <summary>
    /// The most recently constructed page, read by CanEditVisibility.
    /// </summary>
    private static ProductControlPage? _current;

    public ProductControlPage()
    {
        this.InitializeComponent();
        _current = this;
    }

    public ProductControlViewModel? ViewModel => DataContext as ProductControlViewModel;

    /// <summary>
    /// Soon maps to the warning brush and Expired to the danger brush. Any other state gets the
    /// primary text brush.
    /// </summary>
    public static Brush? StateBrush(ExpiryState state) => (Brush)Application.Current.Resources[state switch
    {
        ExpiryState.Soon => "WarningDarkBrush",
        ExpiryState.Expired => "DangerBrush",
        _ => "TextPrimaryBrush",
    }];

    /// <summary>Edit buttons hide entirely when the view model does not allow
    /// editing dates.</summary>
    public static Visibility CanEditVisibility() => _current?.ViewModel?.CanEditDates == true
        ? Visibility.Visible : Visibility.Collapsed;

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        LoadAsync();
    }

    internal void OnEditDatesClick(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked element's Tag. The click does nothing without a view
        // model or a row Tag.
        if (ViewModel is { } vm && (sender as FrameworkElement)?.Tag is ProductControlRow row)
            vm.EditDatesCommand.ExecuteAsync(row);
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        // A second refresh so the bindings show the loaded data.
        Bindings.Update();
    }
}
