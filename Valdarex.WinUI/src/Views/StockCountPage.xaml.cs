using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Views.Counts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Valdarex.WinUI.Controls;

namespace Valdarex.WinUI.Views;

// <summary>Count / take an inventory: counts a place, reviews differences, applies (or discards) them.</summary>
public sealed partial class StockCountPage : ViewModelPage
{
    public StockCountPage()
    {
        this.InitializeComponent();
        // Bind each entered-count row's stepper once it's prepared in the repeater.
        LinesRepeater.ElementPrepared += LinesRepeater_ElementPrepared;
        // Handle Enter in the search box, even when the box already handled the key.
        Search.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnSearchKeyDown), handledEventsToo: true);
    }

    public StockCountViewModel? ViewModel => DataContext as StockCountViewModel;
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) { base.OnNavigatedTo(e); Bindings.Update(); _ = LoadAsync(); }
    private async Task LoadAsync() { if (ViewModel is null) { return; } await ViewModel.InitializeAsync(); Bindings.Update(); }

    private void LinesRepeater_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        // Wire the prepared element's stepper to the VM commands.
        if (TransfersPage.FindStepper(args.Element) is not { } stepper) { return; }
        stepper.DecreaseCommand = ViewModel?.DecreaseCommand;
        stepper.IncreaseCommand = ViewModel?.IncreaseCommand;
        stepper.CommitCommand = ViewModel?.SetQuantityCommand;
    }

    private void OnSearchKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) { return; }
        ViewModel?.SubmitSearchCommand.Execute(null);
    }
    private void OnMatch(object sender, RoutedEventArgs e)   { if ((sender as FrameworkElement)?.Tag is Product p)   { ViewModel?.AddCommand.Execute(p); } }
    private void OnRemove(object sender, RoutedEventArgs e)  { if ((sender as FrameworkElement)?.Tag is CountLine l) { ViewModel?.RemoveCommand.Execute(l); } }

    // x:Bind helpers for conditional visibility.
    public Visibility HasText(string? text) => string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility Vis(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    public static Visibility Show(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
}
