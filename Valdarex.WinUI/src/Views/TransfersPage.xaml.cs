/*
 * Code-behind for the transfers page. On navigation it refreshes the compiled bindings and starts
 * the view model's initialization without awaiting it, then refreshes the bindings again once that
 * finishes. As the repeaters realize item elements, it wires view-model commands onto product
 * cards and onto the quantity stepper inside each cart line. Enter in the search box and per-line
 * buttons also route to view-model commands.
 */
using System;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Views.Transfers;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace Valdarex.WinUI.Views;

public sealed partial class TransfersPage : ViewModelPage
{
    public TransfersPage()
    {
        InitializeComponent();
        ProductsRepeater.ElementPrepared += ProductsRepeater_ElementPrepared;
        LinesRepeater.ElementPrepared += LinesRepeater_ElementPrepared;
        // Passing true for handledEventsToo lets Enter reach OnSearchKeyDown even when the text
        // box has already marked the key event handled.
        Search.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnSearchKeyDown), true);
    }

    public TransfersViewModel? ViewModel => DataContext as TransfersViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // When DataContext is not a TransfersViewModel, nothing is initialized.
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        // Refreshes the bindings a second time so they pick up the data loaded by InitializeAsync.
        Bindings.Update();
    }

    private void ProductsRepeater_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not ProductCard card) return;
        card.AddToCartCommand = ViewModel?.AddCommand;
        card.AlternateCommand = ViewModel?.AskQuantityCommand;
    }

    private void LinesRepeater_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        QuantityStepper? stepper = FindStepper(args.Element);
        if (stepper is null) return;
        stepper.DecreaseCommand = ViewModel?.DecreaseCommand;
        stepper.IncreaseCommand = ViewModel?.IncreaseCommand;
        stepper.CommitCommand = ViewModel?.SetQuantityCommand;
    }

    /// <summary>
    /// Depth-first search of the visual tree. It checks the root itself first, then returns the
    /// first stepper found among the children in order, or null when the subtree has none.
    /// </summary>
    internal static QuantityStepper? FindStepper(DependencyObject root)
    {
        if (root is QuantityStepper direct) return direct;
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
        {
            QuantityStepper? found = FindStepper(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }
        return null;
    }

    private void OnSearchKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter) ViewModel?.SubmitSearchCommand.Execute(null);
    }

    /// <summary>
    /// Buttons carry their cart line in Tag. Run skips the action unless the sender is a
    /// FrameworkElement whose Tag is a TransferCartLine.
    /// </summary>
    private void OnAll(object sender, RoutedEventArgs e) => Run(sender, line => ViewModel?.AllCommand.Execute(line));
    private void OnRemove(object sender, RoutedEventArgs e) => Run(sender, line => ViewModel?.RemoveCommand.Execute(line));

    private static void Run(object sender, Action<TransferCartLine> action)
    {
        if (sender is FrameworkElement element && element.Tag is TransferCartLine line)
            action(line);
    }

    /// <summary>
    /// For example, null or "" gives Collapsed, while "a" gives Visible.
    /// </summary>
    public Visibility HasText(string? text) => string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
}
