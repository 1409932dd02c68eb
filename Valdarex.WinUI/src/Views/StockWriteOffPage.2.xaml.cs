/*
 * Code-behind for a stock write-off screen that wires view controls to commands of the
 * StockWriteOffViewModel held in DataContext. On navigation it refreshes compiled bindings, starts
 * view-model initialization without waiting, and refreshes bindings again when that finishes. As
 * each repeated line element is prepared, its quantity stepper gets the view model's decrease,
 * increase and set-quantity commands. Button handlers read a product or row from the sender's Tag
 * and pass it to the matching command, and small helpers turn text and flags into Visibility
 * values for bindings.
 */
using Valdarex.Catalog.Entities;

using Valdarex.Ui.Core.Views.WriteOffs;
using Valdarex.WinUI.Controls;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;

using System.Threading.Tasks;

using Windows.System;

namespace Valdarex.WinUI.Views;

public sealed partial class StockWriteOffPage : ViewModelPage
{
    public StockWriteOffPage()
    {
        this.InitializeComponent();

        LinesRepeater.ElementPrepared += LinesRepeater_ElementPrepared;
        // Passing true registers the handler for already-handled events too, so Enter still
        // submits the search even when the search control marks the key as handled.
        Search.AddHandler(UIElement.KeyDownEvent,
            new KeyEventHandler(OnSearchKeyDown), true);
    }

    public StockWriteOffViewModel? ViewModel =>
        DataContext as StockWriteOffViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // The first update lets compiled bindings pick up the DataContext view model before
        // loading starts, and navigation does not wait for the load to finish.
        Bindings.Update();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
        // Refreshes again so compiled bindings, including one-time ones, show the data loaded by
        // InitializeAsync.
        Bindings.Update();
    }

    private void LinesRepeater_ElementPrepared(
        ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        QuantityStepper? stepper = TransfersPage.FindStepper(args.Element);
        if (stepper is null)
        {
            return;
        }

        // If ViewModel is null, all three stepper commands are set to null rather than being
        // skipped.
        stepper.DecreaseCommand = ViewModel?.DecreaseCommand;
        stepper.IncreaseCommand = ViewModel?.IncreaseCommand;
        stepper.CommitCommand = ViewModel?.SetQuantityCommand;
    }

    private void OnSearchKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            ViewModel?.SubmitSearchCommand.Execute(null);
        }
    }

    private void OnMatch(object sender, RoutedEventArgs e)
    {
        // Each button carries its item in Tag, and a Tag of any other type is ignored.
        if (sender is FrameworkElement element &&
            element.Tag is Product product)
        {
            ViewModel?.AddCommand.Execute(product);
        }
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is WriteOffLineItem line)
        {
            ViewModel?.RemoveCommand.Execute(line);
        }
    }

    private void OnPrintVoucher(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is WriteOffRow row)
        {
            // The async command is started and not awaited, so the click handler returns at once.
            ViewModel?.PrintVoucherCommand.ExecuteAsync(row);
        }
    }

    private void OnCancelVoucher(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is WriteOffRow row)
        {
            ViewModel?.CancelVoucherCommand.ExecuteAsync(row);
        }
    }

    private void OnRenameReason(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is ReasonRow row)
        {
            ViewModel?.RenameReasonCommand.ExecuteAsync(row);
        }
    }

    private void OnToggleReason(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is ReasonRow row)
        {
            ViewModel?.ToggleReasonCommand.ExecuteAsync(row);
        }
    }

    private void OnDeleteReason(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is ReasonRow row)
        {
            ViewModel?.DeleteReasonCommand.ExecuteAsync(row);
        }
    }

    public Visibility HasText(string? text) =>
        string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility Vis(bool value) =>
        value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Declared with new, so it hides an inherited member named Show, and as a static helper it
    /// needs no page instance.
    /// </summary>
    public new static Visibility Show(bool value) =>
        value ? Visibility.Visible : Visibility.Collapsed;
}
