/*
 * Connects the stock lookup page to a view model taken from its DataContext. On navigation it
 * refreshes the compiled bindings, then starts initialization without awaiting and refreshes them
 * again once it finishes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Valdarex.Ui.Core.Views.Stock;
using Windows.System;

namespace Valdarex.WinUI.Views;

public sealed partial class StockLookupPage : ViewModelPage
{
    public StockLookupPage()
    {
        InitializeComponent();
        // Passing true makes the handler run even after the search box has marked the key event
        // handled.
        Search.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnSearchKeyDown), true);
    }

    public StockLookupViewModel? ViewModel => DataContext as StockLookupViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        // Not awaited, so navigation isn't held up while loading.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
        Bindings.Update();
    }

    private void OnSearchKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            ViewModel?.SubmitSearchCommand.Execute(null);
        }
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag holds a StockLookupRow open anything.
        if (sender is FrameworkElement { Tag: StockLookupRow row })
        {
            ViewModel?.OpenCommand.Execute(row);
        }
    }

    public Visibility HasText(string? text) => string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility Vis(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
}
