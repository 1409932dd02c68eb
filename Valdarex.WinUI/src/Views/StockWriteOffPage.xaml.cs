/*
 * Code-behind for a voucher page whose data context is a StockVoucherViewModel, with WriteOff and
 * Production as typed views of that same context that are null when it is not of their kind. On
 * navigation it refreshes the compiled bindings, starts the view model's initialization without
 * waiting for it, and refreshes them again once that finishes. Row buttons carry their item in
 * Tag, and each click handler casts that item and forwards it to the matching command.
 */
using Valdarex.Ui.Core.Views.WriteOffs;
using Valdarex.WinUI.Controls;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Takes stock out on a voucher.  Drives <see cref="StockVoucherViewModel"/>;
/// the write-off and production parts show only when the data context is of
/// their kind.
/// </summary>
public sealed partial class StockWriteOffPage : ViewModelPage, IComponentConnector
{
    public StockWriteOffPage()
    {
        this.InitializeComponent();
        // ElementPrepared fires for every element the repeater creates or recycles, so each
        // stepper in the lines list gets its commands here rather than once at load.
        this.LinesRepeater.ElementPrepared += this.LinesRepeater_ElementPrepared;
        // Registering with handledEventsToo set to true lets Enter reach OnSearchKeyDown even when
        // the search control has already marked the key as handled.
        this.Search.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(this.OnSearchKeyDown), true);
    }

    public StockVoucherViewModel? ViewModel => this.DataContext as StockVoucherViewModel;

    /// <summary>The write-off part (Beneficiary, reasons); null when the data
    /// context is not a write-off.</summary>
    public StockWriteOffViewModel? WriteOff => this.DataContext as StockWriteOffViewModel;

    /// <summary>
    /// The production part (ManufacturedOn, ExpiresOn); null when the data
    /// context is not a production voucher.
    /// </summary>
    public StockProductionViewModel? Production => this.DataContext as StockProductionViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // ViewModel, WriteOff and Production are computed from DataContext and raise no change
        // notification, so x:Bind paths through them are re-read only when Bindings.Update runs.
        this.Bindings.Update();
        // Not awaited: navigation completes while initialization is still running.
        this.LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (this.ViewModel is null)
        {
            return;
        }

        await this.ViewModel.InitializeAsync();
        // A second refresh picks up whatever InitializeAsync changed.
        this.Bindings.Update();
    }

    private void LinesRepeater_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        QuantityStepper? stepper = TransfersPage.FindStepper(args.Element);
        if (stepper is null)
        {
            return;
        }

        // These commands come from the view model current at preparation time, or are null when it
        // is absent. The template binds each stepper's CommandParameter to its line.
        stepper.DecreaseCommand = this.ViewModel?.DecreaseCommand;
        stepper.IncreaseCommand = this.ViewModel?.IncreaseCommand;
        stepper.CommitCommand = this.ViewModel?.SetQuantityCommand;
    }

    private void OnSearchKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            // The search command takes no parameter; the text comes from the TwoWay SearchText
            // binding.
            this.ViewModel?.SubmitSearchCommand.Execute(null);
        }
    }

    private void OnMatch(object sender, RoutedEventArgs e)
    {
        // The template binds Tag to the data item itself. If the tag is not a Product, the click
        // is ignored.
        if (sender is FrameworkElement element &&
            element.Tag is Catalog.Entities.Product product)
        {
            this.ViewModel?.AddCommand.Execute(product);
        }
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is WriteOffLineItem line)
        {
            this.ViewModel?.RemoveCommand.Execute(line);
        }
    }

    private void OnPrintVoucher(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is WriteOffRow row)
        {
            // The returned task is discarded, so the handler returns at once.
            _ = this.ViewModel?.PrintVoucherCommand.ExecuteAsync(row);
        }
    }

    private void OnCancelVoucher(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is WriteOffRow row)
        {
            _ = this.ViewModel?.CancelVoucherCommand.ExecuteAsync(row);
        }
    }

    private void OnRenameReason(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is ReasonRow reason)
        {
            // Reason commands exist only on the write-off part, so nothing runs when the context
            // is another kind of voucher.
            _ = this.WriteOff?.RenameReasonCommand.ExecuteAsync(reason);
        }
    }

    private void OnToggleReason(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is ReasonRow reason)
        {
            _ = this.WriteOff?.ToggleReasonCommand.ExecuteAsync(reason);
        }
    }

    private void OnDeleteReason(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is ReasonRow reason)
        {
            _ = this.WriteOff?.DeleteReasonCommand.ExecuteAsync(reason);
        }
    }

    /// <summary>
    /// Only null or "" collapses the element; a string of spaces such as "  " still shows it.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility HasText(string? text) => !string.IsNullOrEmpty(text) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Microsoft.UI.Xaml.Visibility Vis(bool value) => value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// Static, so that row templates typed to WriteOffRow or ReasonRow can call it as
    /// local:StockWriteOffPage.Show, which the instance helper Vis cannot offer them.
    /// </summary>
    public static Microsoft.UI.Xaml.Visibility Show(bool value) => value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
}
