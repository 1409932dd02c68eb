using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Front of house – the point of sale.
/// </summary>
public sealed partial class PosPage : ViewModelPage
{
    public PosPage()
    {
        InitializeComponent();

        ProductsRepeater.ElementPrepared += ProductsRepeater_ElementPrepared;
        CartRepeater.ElementPrepared += CartRepeater_ElementPrepared;

        // The drag ghost is drawn as tiles on the page's ghost layer.
        // Both properties are set before the first drag can begin.
        PointerReorderBehavior.SetGhostShape(ProductsRepeater, ReorderGhostShape.Tiles);
        PointerReorderBehavior.SetGhostLayer(ProductsRepeater, DragGhostLayer);
    }

    public PosViewModel? ViewModel => DataContext as PosViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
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

        // Dropping a dragged product card runs the view model's reorder command.
        PointerReorderBehavior.SetReorderCommand(ProductsRepeater,
            ViewModel.ReorderRowCommand);

        // Dragging is only enabled when the view model allows reordering.
        PointerReorderBehavior.SetIsEnabled(ProductsRepeater,
            ViewModel.CanReorderGrid);

        // Keeps the already-realized cards and cart lines in step with
        // view model changes that no binding covers.
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;

        // Re-evaluate the bindings now that the view model has loaded.
        Bindings.Update();
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        // Show or hide the edit button on the cart lines already realized.
        if (e.PropertyName == nameof(PosViewModel.CanEditLine))
        {
            var visibility = vm.CanEditLine ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0, count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(CartRepeater); i < count; i++)
            {
                if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(CartRepeater, i) is Border lineBorder
                    && lineBorder.Child is Grid rowGrid
                    && FindCartLineControls(rowGrid) is var (_, editLineButton))
                {
                    editLineButton.Visibility = visibility;
                }
            }
        }

        // Enable or disable dragging of the product cards.
        if (e.PropertyName == nameof(PosViewModel.CanReorderGrid))
        {
            PointerReorderBehavior.SetIsEnabled(ProductsRepeater, vm.CanReorderGrid);
        }

        if (e.PropertyName == nameof(PosViewModel.IsArranging))
        {
            for (int i = 0, count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(ProductsRepeater); i < count; i++)
            {
                if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(ProductsRepeater, i) is ProductCard card)
                {
                    card.IsArranging = vm.IsArranging;
                }
            }
        }
    }

    // Hook commands onto recycled product-card tiles
    private void ProductsRepeater_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is ProductCard card)
        {
            card.AddToCartCommand = ViewModel?.AddToCartCommand;
            card.BringCommand = ViewModel?.BringCommand;
            card.TogglePinCommand = ViewModel?.TogglePinCommand;
            card.AdjustPriceCommand = ViewModel?.CanAdjustPrice == true
                ? ViewModel.AdjustPriceCommand
                : null;
            card.MoveToTopCommand = ViewModel?.MoveToTopCommand;
            card.MoveToEndCommand = ViewModel?.MoveToEndCommand;
            card.IsArranging = ViewModel?.IsArranging ?? false;

            // The card's overflow menu acts on its row through the view model.
            if (card.CommandParameter is PosProductRow row)
            {
                card.MenuContext = new RowOverflowContext(ViewModel, row, null, null, false);
            }
        }
    }

    // Hook the quantity stepper and edit button of each realized cart line
    // onto the view model's commands.
    private void CartRepeater_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not Border lineBorder || lineBorder.Child is not Grid rowGrid)
        {
            return;
        }

        if (FindCartLineControls(rowGrid) is not var (stepper, editLineButton))
        {
            return;
        }

        stepper.DecreaseCommand = ViewModel?.DecreaseQuantityCommand;
        stepper.IncreaseCommand = ViewModel?.IncreaseQuantityCommand;
        stepper.CommitCommand = ViewModel?.SetQuantityCommand;
        editLineButton.Command = ViewModel?.EditLineCommand;
        editLineButton.Visibility = (ViewModel?.CanEditLine ?? false)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static (QuantityStepper Stepper, Button EditLine)?
        FindCartLineControls(Grid rowGrid)
    {
        // The editing controls live in the panel that the cart-line
        // template puts in grid column 1.
        foreach (var child in rowGrid.Children)
        {
            if (child is FrameworkElement { } element
                && Grid.GetColumn(element) == 1
                && element is Panel panel)
            {
                var stepper = panel.Children.OfType<QuantityStepper>().FirstOrDefault();
                var editLine = panel.Children.OfType<Button>().FirstOrDefault();
                if (stepper is not null && editLine is not null)
                {
                    return (stepper, editLine);
                }
            }
        }

        return null;
    }

    public static string CategoryName(Category? category)
        => category?.Name ?? Loc("Str_Products_CategoryFallback");

    public static string NoteOrEmpty(string? note) => note ?? string.Empty;

    public static string BringLabelFor(bool canBring)
        => canBring ? Loc("Str_POS_Bring") : string.Empty;

    private static string Loc(string key)
        => StrExtension.Localization?.Get(key) ?? key;
}
