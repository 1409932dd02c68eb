/*
 * Connects the templated product tiles and cart rows to the view model's commands in code, because
 * ItemsRepeater builds and recycles those elements itself. The constructor hooks the
 * ElementPrepared handlers and configures the long-press reorder. Navigation starts LoadAsync,
 * which waits for the view model to initialize before attaching the reorder command and listening
 * for property changes. ElementPrepared only covers elements as they are realized, so the
 * PropertyChanged handler pushes later changes onto elements already on screen. The static helpers
 * are used as x:Bind functions for formatting and localized text.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using StrExtension = Valdarex.WinUI.Localization.StrExtension;

namespace Valdarex.WinUI.Views;

public sealed partial class PosPage : ViewModelPage
{
    public PosPage()
    {
        InitializeComponent();

        ProductsRepeater.ElementPrepared += ProductsRepeater_ElementPrepared;
        CartRepeater.ElementPrepared += CartRepeater_ElementPrepared;

        // Opt the product grid into the long-press reorder. The drag ghost
        // is drawn as tiles in the page's own ghost canvas.
        PointerReorderBehavior.SetGhostShape(
            ProductsRepeater,
            ReorderGhostShape.Tiles);
        PointerReorderBehavior.SetGhostLayer(ProductsRepeater, DragGhostLayer);
    }

    /// <summary>
    /// Null whenever DataContext is not a PosViewModel, so every handler below checks or
    /// null-propagates it.
    /// </summary>
    public PosViewModel? ViewModel => DataContext as PosViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Refreshes the x:Bind bindings now that DataContext is set, because the ViewModel getter
        // raises no change notification.
        Bindings.Update();
        // Not awaited, so navigation finishes at once and the page shows its current bindings
        // until loading completes.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();

        // Wire the reorder once the view model is loaded: the command run
        // when a drag ends, and the gate that enables dragging.
        PointerReorderBehavior.SetReorderCommand(ProductsRepeater, ViewModel.ReorderRowCommand);
        PointerReorderBehavior.SetIsEnabled(ProductsRepeater, ViewModel.CanReorderGrid);

        // Subscribed only after InitializeAsync, so values changed during initialization are
        // applied by the setters above and the Bindings.Update below instead.
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        Bindings.Update();
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        // Only realized rows need this, since rows prepared later read CanEditLine in
        // CartRepeater_ElementPrepared. The repeater's direct visual children are the Border row
        // wrappers from the cart template.
        if (e.PropertyName == nameof(PosViewModel.CanEditLine))
        {
            var showEdit = vm.CanEditLine ? Visibility.Visible : Visibility.Collapsed;
            var childCount = VisualTreeHelper.GetChildrenCount(CartRepeater);
            for (var i = 0; i < childCount; i++)
            {
                if (VisualTreeHelper.GetChild(CartRepeater, i) is not Border wrapper ||
                    wrapper.Child is not Grid rowGrid)
                {
                    continue;
                }

                var controls = FindCartLineControls(rowGrid);
                if (controls is not null)
                {
                    controls.Value.EditButton.Visibility = showEdit;
                }
            }
        }

        if (e.PropertyName == nameof(PosViewModel.CanReorderGrid))
        {
            PointerReorderBehavior.SetIsEnabled(ProductsRepeater, vm.CanReorderGrid);
        }

        if (e.PropertyName == nameof(PosViewModel.IsArranging))
        {
            // Same pattern as the edit buttons: cards already on screen are updated here, and
            // later cards pick up IsArranging when prepared.
            var childCount = VisualTreeHelper.GetChildrenCount(ProductsRepeater);
            for (var i = 0; i < childCount; i++)
            {
                if (VisualTreeHelper.GetChild(ProductsRepeater, i) is ProductCard card)
                {
                    card.IsArranging = vm.IsArranging;
                }
            }
        }
    }

    private void ProductsRepeater_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not ProductCard card)
        {
            return;
        }

        card.AddToCartCommand = ViewModel?.AddToCartCommand;
        card.BringCommand = ViewModel?.BringCommand;
        card.TogglePinCommand = ViewModel?.TogglePinCommand;
        // Read once when the card is prepared and not refreshed on PropertyChanged, so a card
        // keeps this command until it is recycled.
        card.AdjustPriceCommand = ViewModel?.CanAdjustPrice == true
            ? ViewModel.AdjustPriceCommand
            : null;
        card.MoveToTopCommand = ViewModel?.MoveToTopCommand;
        card.MoveToEndCommand = ViewModel?.MoveToEndCommand;
        // Set on every prepare because a recycled card may still carry the mode from its previous
        // use.
        card.IsArranging = ViewModel?.IsArranging == true;

        // Overflow-menu context for the row commands, built from the same
        // row the card's buttons are bound to.
        if (card.CommandParameter is PosProductRow row)
        {
            card.MenuContext = new RowOverflowContext(ViewModel, row, null, null, false);
        }
    }

    private void CartRepeater_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not Border border || border.Child is not Grid rowGrid)
        {
            return;
        }

        var controls = FindCartLineControls(rowGrid);
        if (controls is null)
        {
            return;
        }

        controls.Value.Stepper.DecreaseCommand = ViewModel?.DecreaseQuantityCommand;
        controls.Value.Stepper.IncreaseCommand = ViewModel?.IncreaseQuantityCommand;
        // Manual-entry commit: the CommandParameter is this row's CartItem,
        // set by the template's binding.
        controls.Value.Stepper.CommitCommand = ViewModel?.SetQuantityCommand;
        controls.Value.EditButton.Command = ViewModel?.EditLineCommand;
        // Also set here because a recycled row keeps the visibility it had in its previous use.
        controls.Value.EditButton.Visibility = ViewModel?.CanEditLine == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Finds the controls by the cart template's layout: the Panel in grid column 1 holding a
    /// QuantityStepper and a Button. Returns the first panel that has both, or null if the template
    /// no longer matches that layout.
    /// </summary>
    private static (QuantityStepper Stepper, Button EditButton)? FindCartLineControls(Grid rowGrid)
    {
        foreach (var child in rowGrid.Children)
        {
            if (child is not FrameworkElement fe || Grid.GetColumn(fe) != 1 || fe is not Panel controlsPanel)
            {
                continue;
            }

            var stepper = controlsPanel.Children.OfType<QuantityStepper>().FirstOrDefault();
            var editButton = controlsPanel.Children.OfType<Button>().FirstOrDefault();
            if (stepper is not null && editButton is not null)
            {
                return (stepper, editButton);
            }
        }

        return null;
    }

    /// <summary>
    /// A product with no category shows the localized fallback name.
    /// </summary>
    public static string CategoryName(Category? category)
        => category?.Name ?? Loc("Str_Products_CategoryFallback");

    public static string NoteOrEmpty(string? note)
        => note ?? string.Empty;

    public static string BringLabelFor(bool canBring)
        => canBring ? Loc("Str_POS_Bring") : string.Empty;

    /// <summary>
    /// Falls back to the key itself when no localization provider is set or it returns null, so a
    /// missing entry such as "Str_POS_Bring" appears literally.
    /// </summary>
    private static string Loc(string key)
        => StrExtension.Localization?.Get(key) ?? key;

    /// <summary>
    /// Two decimals with grouping in the current culture, e.g. 1234.5 gives "1,234.50" under en-US.
    /// </summary>
    public static string FormatMoney(decimal amount)
        => amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

    // Toggle label flips with the arrange mode.
    public static string ArrangeButtonText(bool isArranging)
        => Loc(isArranging ? "Str_POS_ArrangeDone" : "Str_POS_Arrange");

    // Visibility conversions used by the page's bindings.
    public Microsoft.UI.Xaml.Visibility ToVisibility(bool value) =>
        value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    /// <summary>
    /// The inverse of ToVisibility: true collapses the element.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility HiddenWhile(bool value) =>
        value ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
}
