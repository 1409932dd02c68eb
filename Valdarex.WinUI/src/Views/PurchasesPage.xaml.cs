/*
 * Code-behind for the purchases page: it connects the row action buttons in three item repeaters
 * to commands on the view models, and supplies formatting helpers for bindings. The constructor
 * subscribes to the element-prepared events of the main table and of the editor's items and
 * expenses tables, so each row gets its commands and visibility as it is realized. For the editor,
 * the page tracks the current editor view model and listens for CanAddItems changes. When that
 * flag or the editor's data context changes, it re-applies state to rows that are already
 * realized. On navigation, the page refreshes compiled bindings, starts initializing the page view
 * model, and refreshes again once that finishes.
 */
using Valdarex.Purchasing.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class PurchasesPage : ViewModelPage
{
    /// <summary>
    /// The editor view model whose PropertyChanged is currently subscribed. It is kept so the
    /// handler can be detached from the old view model when the editor's data context changes.
    /// </summary>
    private PackageItemsEditorViewModel? _observedEditorViewModel;

    public PurchasesPage()
    {
        InitializeComponent();
        Table.RowElementPrepared += Table_RowElementPrepared;
        Editor.ItemsTable.ElementPrepared += EditorTable_ElementPrepared;
        Editor.ExpensesTable.ElementPrepared += EditorTable_ElementPrepared;
        Editor.DataContextChanged += Editor_DataContextChanged;
    }

    public PurchasesViewModel? ViewModel => DataContext as PurchasesViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // LoadAsync is not awaited, so navigation returns before initialization ends; the
        // Bindings.Update inside LoadAsync picks up the loaded data afterwards.
        Bindings.Update();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // If DataContext is not a PurchasesViewModel, nothing is loaded and the second binding
        // refresh is skipped.
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
        Bindings.Update();
    }

    private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not Border rowBorder || rowBorder.Child is not Grid rowGrid)
        {
            return;
        }

        var actionButtons = FindRowActionButtons(rowGrid);
        // Main-table rows must hold exactly two RowActionButtons, in grid child order: draft
        // actions (edit, delete) first, then confirmed actions (view). Any other count leaves the
        // row untouched.
        if (actionButtons.Count != 2)
        {
            return;
        }

        var draftActions = actionButtons[0];
        draftActions.Page = ViewModel;
        draftActions.EditCommand = ViewModel?.EditPackageCommand;
        draftActions.DeleteCommand = ViewModel?.DeletePackageCommand;

        var confirmedActions = actionButtons[1];
        confirmedActions.Page = ViewModel;
        confirmedActions.ViewCommand = ViewModel?.ViewPackageDetailCommand;
    }

    /// <summary>
    /// Scans only the direct children of the row grid, keeping their order, and returns an empty
    /// list rather than null when none match.
    /// </summary>
    private static List<RowActionButtons> FindRowActionButtons(Grid rowGrid)
    {
        var result = new List<RowActionButtons>();
        foreach (var child in rowGrid.Children)
        {
            if (child is RowActionButtons actions)
            {
                result.Add(actions);
            }
        }

        return result;
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old editor view model to the new one. If the
    /// new context is not a PackageItemsEditorViewModel, the field becomes null, both counts fall
    /// to 0, and no rows are revisited.
    /// </summary>
    private void Editor_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        if (_observedEditorViewModel is not null)
        {
            _observedEditorViewModel.PropertyChanged -= EditorViewModel_PropertyChanged;
        }

        _observedEditorViewModel = args.NewValue as PackageItemsEditorViewModel;

        if (_observedEditorViewModel is not null)
        {
            _observedEditorViewModel.PropertyChanged += EditorViewModel_PropertyChanged;
        }

        ReapplyEditorRowActionStateToRealizedRows();
    }

    private void EditorViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only CanAddItems triggers a revisit; a change to CanAdjustPrice alone takes effect when
        // rows are next prepared or CanAddItems changes.
        if (string.Equals(e.PropertyName, nameof(PackageItemsEditorViewModel.CanAddItems), StringComparison.Ordinal))
        {
            ReapplyEditorRowActionStateToRealizedRows();
        }
    }

    private void EditorTable_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not Border rowBorder || rowBorder.Child is not Grid rowGrid)
        {
            return;
        }

        var actionButtons = FindRowActionButtons(rowGrid);
        // Editor rows use only the first RowActionButtons found in the row grid.
        if (actionButtons is null || actionButtons.Count == 0)
        {
            return;
        }

        ApplyEditorRowActionState(sender, actionButtons[0]);
    }

    private void ApplyEditorRowActionState(ItemsRepeater repeater, RowActionButtons rowActionButtons)
    {
        // Repeater identity picks item or expense commands; any repeater other than ItemsTable is
        // treated as the expenses table.
        var isItemsRepeater = ReferenceEquals(repeater, Editor.ItemsTable);

        rowActionButtons.EditCommand = isItemsRepeater
            ? _observedEditorViewModel?.EditItemCommand
            : _observedEditorViewModel?.EditExpenseCommand;
        rowActionButtons.DeleteCommand = isItemsRepeater
            ? _observedEditorViewModel?.RemoveItemCommand
            : _observedEditorViewModel?.RemoveExpenseCommand;
        // The whole button group is collapsed unless an editor view model exists and CanAddItems
        // is true.
        rowActionButtons.Visibility = _observedEditorViewModel?.CanAddItems == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (isItemsRepeater)
        {
            // The adjust-price button is a sibling of the RowActionButtons in the same grid, found
            // by name, and only item rows configure it.
            var adjustPriceButton = FindNamedButton(rowActionButtons, "AdjustPriceButton");
            if (adjustPriceButton is not null)
            {
                adjustPriceButton.Command = _observedEditorViewModel?.AdjustPriceCommand;
                adjustPriceButton.Visibility = _observedEditorViewModel?.CanAdjustPrice == true
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }
    }

    private static Button? FindNamedButton(DependencyObject rowActionButtons, string name)
    {
        // Before the control is in the visual tree there is no parent, so null is returned and the
        // caller skips the button.
        if (VisualTreeHelper.GetParent(rowActionButtons) is not Grid parent)
        {
            return null;
        }

        return parent.Children.OfType<Button>().FirstOrDefault(b => b.Name == name);
    }

    /// <summary>
    /// ItemsRepeater realizes only some rows. TryGetElement yields null for indices that are not
    /// realized; those rows are skipped here and configured later by the element-prepared handler.
    /// </summary>
    private void ReapplyEditorRowActionStateToRealizedRows()
    {
        ReapplyTo(Editor.ItemsTable, _observedEditorViewModel?.Items.Count ?? 0);
        ReapplyTo(Editor.ExpensesTable, _observedEditorViewModel?.Expenses.Count ?? 0);

        void ReapplyTo(ItemsRepeater repeater, int count)
        {
            for (var index = 0; index < count; index++)
            {
                if (repeater.TryGetElement(index) is not Border rowBorder || rowBorder.Child is not Grid rowGrid)
                {
                    continue;
                }

                var actionButtons = FindRowActionButtons(rowGrid);
                if (actionButtons is not null && actionButtons.Count > 0)
                {
                    ApplyEditorRowActionState(repeater, actionButtons[0]);
                }
            }
        }
    }

    /// <summary>
    /// The "/" in the custom format is replaced by the current culture's date separator, so the
    /// output is not always slash-separated.
    /// </summary>
    public static string FormatDate(DateOnly value) => value.ToString("dd/MM/yy", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// A null value shows an em dash instead of a date.
    /// </summary>
    public static string FormatNullableDateTime(DateTime? value) => value?.ToString("dd/MM/yy HH:mm", System.Globalization.CultureInfo.CurrentCulture) ?? "—";

    public static Visibility DescriptionVisibility(string? description) =>
        string.IsNullOrEmpty(description) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Any status outside the three listed falls back to the common "not available" label.
    /// </summary>
    public static string StatusLabel(PackageStatus status) => status switch
    {
        PackageStatus.Draft => Loc("Str_Purchases_Draft"),
        PackageStatus.Confirmed => Loc("Str_Purchases_Confirmed"),
        PackageStatus.Reverted => Loc("Str_Purchases_Reverted"),
        _ => Loc("Str_Common_NA"),
    };

    public static Brush StatusChipBackground(PackageStatus status)
    {
        var resources = Application.Current.Resources;
        // Draft and any unlisted status use the warning brushes; the cast assumes each resource is
        // a Brush.
        return (Brush)(status switch
        {
            PackageStatus.Confirmed => resources["SuccessLightBrush"],
            PackageStatus.Reverted => resources["DangerLightBrush"],
            _ => resources["WarningLightBrush"],
        });
    }

    public static Brush StatusChipForeground(PackageStatus status)
    {
        var resources = Application.Current.Resources;
        return (Brush)(status switch
        {
            PackageStatus.Confirmed => resources["SuccessBrush"],
            PackageStatus.Reverted => resources["DangerBrush"],
            _ => resources["WarningDarkBrush"],
        });
    }

    public static Visibility DraftActionsVisibility(PackageStatus status) =>
        status == PackageStatus.Draft ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// This is the complement of DraftActionsVisibility, so Confirmed and Reverted rows show the
    /// view action.
    /// </summary>
    public static Visibility ConfirmedActionsVisibility(PackageStatus status) =>
        status != PackageStatus.Draft ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Returns the key itself when no localization service is set or when Get yields null.
    /// </summary>
    private static string Loc(string key) => StrExtension.Localization?.Get(key) ?? key;

    /// <summary>
    /// These are instance members, unlike the static helpers above them.
    /// </summary>
    public Visibility ShowWhenListing(bool isEditingItems) =>
        isEditingItems ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ShowWhenEditing(bool isEditingItems) =>
        isEditingItems ? Visibility.Visible : Visibility.Collapsed;

    public string FormatCount(int count) => count.ToString(System.Globalization.CultureInfo.CurrentCulture);
}
