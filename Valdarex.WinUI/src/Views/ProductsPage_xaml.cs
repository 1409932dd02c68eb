/*
 * Keeps the two tables on the products page, the product list and the stock movement list, in step
 * with their view models, and carries user edits back. Update_ViewModel and
 * Update_MovementsViewModel read every bound property of ProductsViewModel and MovementsViewModel
 * once and pass each to a per-property method. That method either pushes the value into a control
 * through a XamlBindingSetters method, or queues a formatting delegate in PendingFunctionBindings.
 * Every push is gated on the phase having one of the bits NOT_PHASED, DATA_CHANGED or 1 << 0,
 * while the UpdateTwoWay methods write control values back into the view models.
 * ProductsPage_obj1_BindingsTracking holds the bindings object only weakly, keeps the objects
 * whose change listeners are attached, and releases all of them once that object is gone.
 */
namespace Valdarex.WinUI.Views {
    public sealed partial class ProductsPage : global::Valdarex.WinUI.Views.ViewModelPage, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {

        private partial class ProductsPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IProductsPage_Bindings
        {
            /// <summary>
            /// Refreshes the whole movements side from one MovementsViewModel. When obj is null
            /// nothing is pushed, so every bound movements control keeps the last value it was
            /// given. Otherwise all nineteen properties are read once, in the order below, and each
            /// goes to its own Update_MovementsViewModel_ method, which tests the phase again
            /// before touching a control.
            /// </summary>
            private void Update_MovementsViewModel(global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj, int phase)
            {
                // Runs before the null test and before the phase test, so tracking always follows
                // the object now bound, including a switch to null, even when the phase skips
                // every push.
                this.bindingsTracking.UpdateChildListeners_MovementsViewModel(obj);

                if (obj != null)
                {
                    // A phase carrying DATA_CHANGED passes this test. A phase whose only bits lie
                    // outside NOT_PHASED, DATA_CHANGED and bit 0 skips every property below, and
                    // the controls are left as they are.
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_MovementsViewModel_TotalCount(obj.TotalCount, phase);
                        this.Update_MovementsViewModel_Rows(obj.Rows, phase);
                        this.Update_MovementsViewModel_IsLoading(obj.IsLoading, phase);
                        this.Update_MovementsViewModel_CurrentPage(obj.CurrentPage, phase);
                        this.Update_MovementsViewModel_PageCount(obj.PageCount, phase);
                        this.Update_MovementsViewModel_RangeText(obj.RangeText, phase);
                        this.Update_MovementsViewModel_GoToPageCommand(obj.GoToPageCommand, phase);
                        this.Update_MovementsViewModel_SortOptions(obj.SortOptions, phase);
                        this.Update_MovementsViewModel_SelectedSort(obj.SelectedSort, phase);
                        this.Update_MovementsViewModel_FromDate(obj.FromDate, phase);
                        this.Update_MovementsViewModel_ToDate(obj.ToDate, phase);
                        this.Update_MovementsViewModel_TypeOptions(obj.TypeOptions, phase);
                        this.Update_MovementsViewModel_SelectedType(obj.SelectedType, phase);
                        this.Update_MovementsViewModel_ProductFilterName(obj.ProductFilterName, phase);
                        this.Update_MovementsViewModel_HasProductFilter(obj.HasProductFilter, phase);
                        this.Update_MovementsViewModel_ClearProductFilterCommand(obj.ClearProductFilterCommand, phase);
                        this.Update_MovementsViewModel_PrintCommand(obj.PrintCommand, phase);
                        this.Update_MovementsViewModel_CanTransfer(obj.CanTransfer, phase);
                        this.Update_MovementsViewModel_NewTransferCommand(obj.NewTransferCommand, phase);
                    }
                }
            }
            /// <summary>
            /// The count passed in is not used here. It only causes the M_FormatCount_3146799586
            /// delegate to be queued, so the movement total text comes from whatever that delegate
            /// computes when it runs.
            /// </summary>
            private void Update_MovementsViewModel_TotalCount(int obj, int phase)
            {

                this.Update_M_FormatCount_3146799586(phase);
            }
            private void Update_M_FormatCount_3146799586(int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    // Sets the entry for this key, so a second count change before the pending
                    // delegates run replaces that same entry instead of adding another.
                    PendingFunctionBindings["M_FormatCount_3146799586"] = Invoke_M_FormatCount_3146799586;
                }
            }
            /// <summary>
            /// Gives the movements table its rows as ItemsSource and the collection's Count as
            /// ItemCount. ItemsSource is set even when obj is null, but ItemCount is only refreshed
            /// for a non-null collection, so after Rows becomes null the table still holds the
            /// previous count.
            /// </summary>
            private void Update_MovementsViewModel_Rows(global::System.Collections.ObjectModel.ObservableCollection<Valdarex.Ui.Core.Views.Movements.MovementRow> obj, int phase)
            {
                // Called before the null test, so a replaced or cleared Rows collection is
                // re-tracked in every case.
                this.bindingsTracking.UpdateChildListeners_MovementsViewModel_Rows(obj);

                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_MovementsViewModel_Rows_Count(obj.Count, phase);
                    }
                }
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_ItemsSource(obj5, obj, null);
                }
            }
            /// <summary>
            /// obj5 is the target that all the movements table setters write to, from rows and
            /// loading state through paging and sorting. The bool setter takes no third argument,
            /// unlike the string and object setters.
            /// </summary>
            private void Update_MovementsViewModel_IsLoading(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_IsLoading(obj5, obj);
                }
            }
            private void Update_MovementsViewModel_Rows_Count(int obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_ItemCount(obj5, obj);
                }
            }
            /// <summary>
            /// Current page and page count reach the table in separate calls, current page first,
            /// because Update_MovementsViewModel calls them in that order. The table gets no
            /// combined paging value.
            /// </summary>
            private void Update_MovementsViewModel_CurrentPage(int obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_CurrentPage(obj5, obj);
                }
            }
            private void Update_MovementsViewModel_PageCount(int obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_PageCount(obj5, obj);
                }
            }
            /// <summary>
            /// The range text is passed through as a string, null included, with no formatting
            /// applied here.
            /// </summary>
            private void Update_MovementsViewModel_RangeText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_RangeText(obj5, obj, null);
                }
            }
            /// <summary>
            /// The table's page navigation gets this async command, which takes the page number as
            /// an int. Like the other async commands and the collections, it is registered with
            /// bindingsTracking before the phase test. The plain IRelayCommand bindings further
            /// down are only set.
            /// </summary>
            private void Update_MovementsViewModel_GoToPageCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<int> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_MovementsViewModel_GoToPageCommand(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_GoToPageCommand(obj5, obj, null);
                }
            }
            /// <summary>
            /// The sort choices are a tracked collection, so the table receives the collection
            /// object itself rather than a snapshot of its items.
            /// </summary>
            private void Update_MovementsViewModel_SortOptions(global::System.Collections.ObjectModel.ObservableCollection<Valdarex.Ui.Core.Controls.SortOption> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_MovementsViewModel_SortOptions(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_SortOptions(obj5, obj, null);
                }
            }
            /// <summary>
            /// One half of a two-way pair. This method pushes the view model's sort into obj5, and
            /// UpdateTwoWay_5_SelectedSort writes the table's choice back.
            /// </summary>
            private void Update_MovementsViewModel_SelectedSort(global::Valdarex.Ui.Core.Controls.SortOption obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_SelectedSort(obj5, obj, null);
                }
            }
            /// <summary>
            /// Both dates stay nullable all the way through. A null FromDate is handed to the date
            /// range bar obj6 as null, and UpdateTwoWay_6_FromDate returns a cleared date the same
            /// way.
            /// </summary>
            private void Update_MovementsViewModel_FromDate(global::System.Nullable<global::System.DateTime> obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DateRangeFilterBar_FromDate(obj6, obj, null);
                }
            }
            private void Update_MovementsViewModel_ToDate(global::System.Nullable<global::System.DateTime> obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DateRangeFilterBar_ToDate(obj6, obj, null);
                }
            }
            /// <summary>
            /// The movement type choices fill the combo box obj7. Its selection is bound two-way
            /// through Update_MovementsViewModel_SelectedType and UpdateTwoWay_7_SelectedItem.
            /// </summary>
            private void Update_MovementsViewModel_TypeOptions(global::System.Collections.ObjectModel.ObservableCollection<Valdarex.Ui.Core.Views.Movements.MovementTypeOption> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_MovementsViewModel_TypeOptions(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormComboBox_ItemsSource(obj7, obj, null);
                }
            }
            private void Update_MovementsViewModel_SelectedType(global::Valdarex.Ui.Core.Views.Movements.MovementTypeOption obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormComboBox_SelectedItem(obj7, obj, null);
                }
            }
            /// <summary>
            /// obj20 receives both a ContentControl Content and a ButtonBase Command. The same
            /// control shows the product filter name and runs ClearProductFilterCommand when
            /// pressed.
            /// </summary>
            private void Update_MovementsViewModel_ProductFilterName(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj20, obj, null);
                }
            }
            /// <summary>
            /// As with TotalCount, the flag value is unused here. Only M_ToVisibility_2246025218 is
            /// queued, and that delegate decides what the product filter control shows.
            /// </summary>
            private void Update_MovementsViewModel_HasProductFilter(bool obj, int phase)
            {

                this.Update_M_ToVisibility_2246025218(phase);
            }
            private void Update_M_ToVisibility_2246025218(int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PendingFunctionBindings["M_ToVisibility_2246025218"] = Invoke_M_ToVisibility_2246025218;
                }
            }
            /// <summary>
            /// The clear command is async and tracked. Its target is obj20, the same control whose
            /// content is set from ProductFilterName.
            /// </summary>
            private void Update_MovementsViewModel_ClearProductFilterCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_MovementsViewModel_ClearProductFilterCommand(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(obj20, obj, null);
                }
            }
            /// <summary>
            /// Movement printing is bound to the button obj21 and is not registered with
            /// bindingsTracking.
            /// </summary>
            private void Update_MovementsViewModel_PrintCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(obj21, obj, null);
                }
            }
            /// <summary>
            /// CanTransfer feeds only the queued M_ToVisibility_575728584 delegate. The command for
            /// a new transfer is bound separately to obj22 below.
            /// </summary>
            private void Update_MovementsViewModel_CanTransfer(bool obj, int phase)
            {

                this.Update_M_ToVisibility_575728584(phase);
            }
            private void Update_M_ToVisibility_575728584(int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PendingFunctionBindings["M_ToVisibility_575728584"] = Invoke_M_ToVisibility_575728584;
                }
            }
            private void Update_MovementsViewModel_NewTransferCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(obj22, obj, null);
                }
            }
            /// <summary>
            /// Product-side counterpart of Update_MovementsViewModel with the same shape. Listeners
            /// are re-pointed first, nothing is pushed for a null view model, and otherwise
            /// twenty-four properties are read and handed on in the order shown. The column widths
            /// are not part of this pass and arrive through the Update_*ColumnWidth methods
            /// instead.
            /// </summary>
            private void Update_ViewModel(global::Valdarex.Ui.Core.Views.Products.ProductsViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel(obj);

                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_TotalCount(obj.TotalCount, phase);
                        this.Update_ViewModel_Products(obj.Products, phase);
                        this.Update_ViewModel_IsLoading(obj.IsLoading, phase);
                        this.Update_ViewModel_CurrentPage(obj.CurrentPage, phase);
                        this.Update_ViewModel_PageCount(obj.PageCount, phase);
                        this.Update_ViewModel_RangeText(obj.RangeText, phase);
                        this.Update_ViewModel_GoToPageCommand(obj.GoToPageCommand, phase);
                        this.Update_ViewModel_SortOptions(obj.SortOptions, phase);
                        this.Update_ViewModel_SelectedSort(obj.SelectedSort, phase);
                        this.Update_ViewModel_ErrorMessage(obj.ErrorMessage, phase);
                        this.Update_ViewModel_CanReorder(obj.CanReorder, phase);
                        this.Update_ViewModel_ReorderRowCommand(obj.ReorderRowCommand, phase);
                        this.Update_ViewModel_SearchText(obj.SearchText, phase);
                        this.Update_ViewModel_OnlyLowStock(obj.OnlyLowStock, phase);
                        this.Update_ViewModel_OnlyInStock(obj.OnlyInStock, phase);
                        this.Update_ViewModel_OnlySupplies(obj.OnlySupplies, phase);
                        this.Update_ViewModel_Categories(obj.Categories, phase);
                        this.Update_ViewModel_SelectCategoryCommand(obj.SelectCategoryCommand, phase);
                        this.Update_ViewModel_SelectedCategory(obj.SelectedCategory, phase);
                        this.Update_ViewModel_CanSeeCost(obj.CanSeeCost, phase);
                        this.Update_ViewModel_PrintCommand(obj.PrintCommand, phase);
                        this.Update_ViewModel_CanBuyLowStock(obj.CanBuyLowStock, phase);
                        this.Update_ViewModel_BuyLowStockCommand(obj.BuyLowStockCommand, phase);
                        this.Update_ViewModel_AddProductCommand(obj.AddProductCommand, phase);
                    }
                }
            }
            /// <summary>
            /// The product total drives only the queued M_FormatCount_3007648104 delegate, which is
            /// a separate key from the movements count, so the two totals are formatted
            /// independently.
            /// </summary>
            private void Update_ViewModel_TotalCount(int obj, int phase)
            {

                this.Update_M_FormatCount_3007648104(phase);
            }
            private void Update_M_FormatCount_3007648104(int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    // A later product count change before the pending delegates run sets this same
                    // key again.
                    PendingFunctionBindings["M_FormatCount_3007648104"] = Invoke_M_FormatCount_3007648104;
                }
            }
            /// <summary>
            /// Products fill the table obj24 exactly as movement rows fill obj5. ItemsSource is set
            /// even for null, while ItemCount is only set when a collection exists.
            /// </summary>
            private void Update_ViewModel_Products(global::System.Collections.ObjectModel.ObservableCollection<Valdarex.Ui.Core.Views.Products.ProductRow> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Products(obj);

                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_Products_Count(obj.Count, phase);
                    }
                }
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_ItemsSource(obj24, obj, null);
                }
            }
            /// <summary>
            /// obj24 receives the loading flag, the row count and the paging values for the product
            /// list.
            /// </summary>
            private void Update_ViewModel_IsLoading(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_IsLoading(obj24, obj);
                }
            }
            private void Update_ViewModel_Products_Count(int obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_ItemCount(obj24, obj);
                }
            }
            private void Update_ViewModel_CurrentPage(int obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_CurrentPage(obj24, obj);
                }
            }
            private void Update_ViewModel_PageCount(int obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_PageCount(obj24, obj);
                }
            }
            /// <summary>
            /// The string setters all take a third argument, passed here as null.
            /// </summary>
            private void Update_ViewModel_RangeText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_RangeText(obj24, obj, null);
                }
            }
            /// <summary>
            /// Product paging uses its own tracked GoToPageCommand, separate from the one for
            /// movements.
            /// </summary>
            private void Update_ViewModel_GoToPageCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<int> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_GoToPageCommand(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_GoToPageCommand(obj24, obj, null);
                }
            }
            private void Update_ViewModel_SortOptions(global::System.Collections.ObjectModel.ObservableCollection<Valdarex.Ui.Core.Controls.SortOption> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_SortOptions(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_SortOptions(obj24, obj, null);
                }
            }
            /// <summary>
            /// Pushes the product sort into obj24. UpdateTwoWay_24_SelectedSort carries the table's
            /// choice back.
            /// </summary>
            private void Update_ViewModel_SelectedSort(global::Valdarex.Ui.Core.Controls.SortOption obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_SelectedSort(obj24, obj, null);
                }
            }
            /// <summary>
            /// Only the product table is given an error message. The movements side binds none.
            /// </summary>
            private void Update_ViewModel_ErrorMessage(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_ErrorMessage(obj24, obj, null);
                }
            }
            /// <summary>
            /// Drag reordering takes two independent bindings. CanReorder switches IsReorderEnabled
            /// on obj24, and ReorderRowCommand below receives the move as a RowMoveRequest.
            /// </summary>
            private void Update_ViewModel_CanReorder(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_IsReorderEnabled(obj24, obj);
                }
            }
            /// <summary>
            /// The reorder command is async and tracked, and it is bound as the table's
            /// ReorderCommand.
            /// </summary>
            private void Update_ViewModel_ReorderRowCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<Valdarex.Ui.Core.Controls.RowMoveRequest> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_ReorderRowCommand(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_DataTableShell_ReorderCommand(obj24, obj, null);
                }
            }
            /// <summary>
            /// The search text goes into the search bar obj25 and comes back through
            /// UpdateTwoWay_25_Text.
            /// </summary>
            private void Update_ViewModel_SearchText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SearchBar_Text(obj25, obj, null);
                }
            }
            /// <summary>
            /// The three filter toggles obj26, obj27 and obj28 each bind one flag, OnlyLowStock,
            /// OnlyInStock and OnlySupplies, in both directions.
            /// </summary>
            private void Update_ViewModel_OnlyLowStock(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(obj26, obj, null);
                }
            }
            private void Update_ViewModel_OnlyInStock(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(obj27, obj, null);
                }
            }
            private void Update_ViewModel_OnlySupplies(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(obj28, obj, null);
                }
            }
            /// <summary>
            /// The chip bar obj29 receives three bindings: the tracked Categories collection,
            /// SelectCategoryCommand, and SelectedCategory as its SelectedItem.
            /// </summary>
            private void Update_ViewModel_Categories(global::System.Collections.ObjectModel.ObservableCollection<Valdarex.Catalog.Entities.Category> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Categories(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_CategoryChipBar_Categories(obj29, obj, null);
                }
            }
            private void Update_ViewModel_SelectCategoryCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand<Valdarex.Catalog.Entities.Category> obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_CategoryChipBar_SelectCommand(obj29, obj, null);
                }
            }
            private void Update_ViewModel_SelectedCategory(global::Valdarex.Catalog.Entities.Category obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_CategoryChipBar_SelectedItem(obj29, obj, null);
                }
            }
            /// <summary>
            /// Column widths are GridLength values set on obj30 to obj34, one for each column. They
            /// are not read in Update_ViewModel, and each has a matching tokenDPC_ field in the
            /// tracking class.
            /// </summary>
            private void Update_CategoryColumnWidth(global::Microsoft.UI.Xaml.GridLength obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(obj30, obj);
                }
            }
            private void Update_BrandColumnWidth(global::Microsoft.UI.Xaml.GridLength obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(obj31, obj);
                }
            }
            private void Update_PresentationColumnWidth(global::Microsoft.UI.Xaml.GridLength obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(obj32, obj);
                }
            }
            private void Update_CostColumnWidth(global::Microsoft.UI.Xaml.GridLength obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(obj33, obj);
                }
            }
            private void Update_ActiveColumnWidth(global::Microsoft.UI.Xaml.GridLength obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(obj34, obj);
                }
            }
            /// <summary>
            /// Cost visibility comes from the queued M_ToVisibility_3088576373 delegate. The
            /// CanSeeCost value itself is not passed on here.
            /// </summary>
            private void Update_ViewModel_CanSeeCost(bool obj, int phase)
            {

                this.Update_M_ToVisibility_3088576373(phase);
            }
            private void Update_M_ToVisibility_3088576373(int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PendingFunctionBindings["M_ToVisibility_3088576373"] = Invoke_M_ToVisibility_3088576373;
                }
            }
            /// <summary>
            /// Product printing is bound to the button obj60, which is separate from the movements
            /// print button obj21.
            /// </summary>
            private void Update_ViewModel_PrintCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(obj60, obj, null);
                }
            }
            /// <summary>
            /// CanBuyLowStock only triggers the M_ToVisibility_3175898979 delegate. The matching
            /// command goes to obj61.
            /// </summary>
            private void Update_ViewModel_CanBuyLowStock(bool obj, int phase)
            {

                this.Update_M_ToVisibility_3175898979(phase);
            }
            private void Update_M_ToVisibility_3175898979(int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PendingFunctionBindings["M_ToVisibility_3175898979"] = Invoke_M_ToVisibility_3175898979;
                }
            }
            private void Update_ViewModel_BuyLowStockCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(obj61, obj, null);
                }
            }
            /// <summary>
            /// Adding a product is the one product-side button command that is async and tracked.
            /// It is bound to obj62.
            /// </summary>
            private void Update_ViewModel_AddProductCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_AddProductCommand(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(obj62, obj, null);
                }
            }

            /// <summary>
            /// Writes the movements table's sort choice back to MovementsViewModel.SelectedSort.
            /// Nothing is written while initialized is false, or while dataRoot or
            /// MovementsViewModel is null. The explicit cast throws InvalidCastException for any
            /// non-null object that is not a SortOption, and null passes through unchanged.
            /// </summary>
            private void UpdateTwoWay_5_SelectedSort()
            {
                if (this.initialized && (dataRoot is not null))
                {
                    if (dataRoot.MovementsViewModel is not null)
                    {
                        dataRoot.MovementsViewModel.SelectedSort = (global::Valdarex.Ui.Core.Controls.SortOption)this.obj5.SelectedSort;
                    }
                }
            }

            /// <summary>
            /// Copies the bar's FromDate back without conversion, so null in the control becomes
            /// null in the view model.
            /// </summary>
            private void UpdateTwoWay_6_FromDate()
            {
                if (this.initialized && (dataRoot is not null))
                {
                    if (dataRoot.MovementsViewModel is not null)
                    {
                        dataRoot.MovementsViewModel.FromDate = this.obj6.FromDate;
                    }
                }
            }

            /// <summary>
            /// Same guards as FromDate. The two ends of the range are written back independently,
            /// so one may be set while the other is null.
            /// </summary>
            private void UpdateTwoWay_6_ToDate()
            {
                if (this.initialized && (dataRoot is not null))
                {
                    if (dataRoot.MovementsViewModel is not null)
                    {
                        dataRoot.MovementsViewModel.ToDate = this.obj6.ToDate;
                    }
                }
            }

            /// <summary>
            /// The combo box reports its selection as object and the cast narrows it to
            /// MovementTypeOption. Null passes through, and any other type throws
            /// InvalidCastException.
            /// </summary>
            private void UpdateTwoWay_7_SelectedItem()
            {
                if (this.initialized && (dataRoot is not null))
                {
                    if (dataRoot.MovementsViewModel is not null)
                    {
                        dataRoot.MovementsViewModel.SelectedType = (Valdarex.Ui.Core.Views.Movements.MovementTypeOption)this.obj7.SelectedItem;
                    }
                }
            }

            /// <summary>
            /// Product counterpart of UpdateTwoWay_5_SelectedSort. It reads from obj24 and writes
            /// to ViewModel rather than to MovementsViewModel.
            /// </summary>
            private void UpdateTwoWay_24_SelectedSort()
            {
                if (this.initialized && (dataRoot is not null))
                {
                    if (dataRoot.ViewModel is not null)
                    {
                        dataRoot.ViewModel.SelectedSort = (global::Valdarex.Ui.Core.Controls.SortOption)this.obj24.SelectedSort;
                    }
                }
            }

            /// <summary>
            /// Copies the search bar's Text into SearchText as it stands, with no trimming here.
            /// </summary>
            private void UpdateTwoWay_25_Text()
            {
                if (this.initialized && (dataRoot is not null))
                {
                    if (dataRoot.ViewModel is not null)
                    {
                        dataRoot.ViewModel.SearchText = this.obj25.Text;
                    }
                }
            }

            /// <summary>
            /// IsChecked is a nullable bool, and calling .Value on null throws
            /// InvalidOperationException. This write therefore needs the toggle to hold true or
            /// false.
            /// </summary>
            private void UpdateTwoWay_26_IsChecked()
            {
                if (this.initialized && (dataRoot is not null))
                {
                    if (dataRoot.ViewModel is not null)
                    {
                        dataRoot.ViewModel.OnlyLowStock = (bool)this.obj26.IsChecked.Value;
                    }
                }
            }

            /// <summary>
            /// Same pattern as the low-stock toggle, writing obj27 into OnlyInStock.
            /// </summary>
            private void UpdateTwoWay_27_IsChecked()
            {
                if (this.initialized && (dataRoot is not null))
                {
                    if (dataRoot.ViewModel is not null)
                    {
                        dataRoot.ViewModel.OnlyInStock = (bool)this.obj27.IsChecked.Value;
                    }
                }
            }

            /// <summary>
            /// Same pattern again, writing obj28 into OnlySupplies. Each toggle updates only its
            /// own flag.
            /// </summary>
            private void UpdateTwoWay_28_IsChecked()
            {
                if (this.initialized && (dataRoot is not null))
                {
                    if (dataRoot.ViewModel is not null)
                    {
                        dataRoot.ViewModel.OnlySupplies = (bool)this.obj28.IsChecked.Value;
                    }
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
            private partial class ProductsPage_obj1_BindingsTracking
            {
                /// <summary>
                /// A weak reference, so this tracker never keeps the bindings object alive on its
                /// own.
                /// </summary>
                private global::System.WeakReference<ProductsPage_obj1_Bindings> weakRefToBindingObj;

                /// <summary>
                /// Each cache_ field starts null and sits beside one UpdateChildListeners_ path
                /// released in ReleaseAllListeners.
                /// </summary>
                private global::Valdarex.Ui.Core.Views.Products.ProductCatalogViewModel cache_CatalogViewModel = null;
                /// <summary>
                /// One long for each column width. Long is the token type returned by
                /// DependencyObject.RegisterPropertyChangedCallback, which is later passed back to
                /// unregister the callback.
                /// </summary>
                private long tokenDPC_CategoryColumnWidth;
                private long tokenDPC_BrandColumnWidth;
                private long tokenDPC_PresentationColumnWidth;
                private long tokenDPC_CostColumnWidth;
                private long tokenDPC_ActiveColumnWidth;
                /// <summary>
                /// The movements path keeps the view model, its rows, sort options, type options
                /// and its two async commands.
                /// </summary>
                private global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel cache_MovementsViewModel = null;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Movements.MovementRow> cache_MovementsViewModel_Rows = null;
                private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<int> cache_MovementsViewModel_GoToPageCommand = null;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Controls.SortOption> cache_MovementsViewModel_SortOptions = null;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Movements.MovementTypeOption> cache_MovementsViewModel_TypeOptions = null;
                private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_MovementsViewModel_ClearProductFilterCommand = null;
                /// <summary>
                /// The product path keeps the view model, its products, sort options, categories
                /// and its three async commands.
                /// </summary>
                private global::Valdarex.Ui.Core.Views.Products.ProductsViewModel cache_ViewModel = null;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Products.ProductRow> cache_ViewModel_Products = null;
                private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<int> cache_ViewModel_GoToPageCommand = null;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Controls.SortOption> cache_ViewModel_SortOptions = null;
                private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<global::Valdarex.Ui.Core.Controls.RowMoveRequest> cache_ViewModel_ReorderRowCommand = null;
                private global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Catalog.Entities.Category> cache_ViewModel_Categories = null;
                private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_ViewModel_AddProductCommand = null;

                /// <summary>
                /// Stores only a weak link to the bindings object it serves.
                /// </summary>
                public ProductsPage_obj1_BindingsTracking(ProductsPage_obj1_Bindings obj)
                {
                    this.weakRefToBindingObj = new global::System.WeakReference<ProductsPage_obj1_Bindings>(obj);
                }

                /// <summary>
                /// Returns the live bindings object, or null. The first call after collection
                /// clears weakRefToBindingObj and releases every listener. Later calls find
                /// weakRefToBindingObj null and return null at once, so the release runs only once.
                /// </summary>
                public ProductsPage_obj1_Bindings TryGetBindingObject()
                {
                    ProductsPage_obj1_Bindings bindingObject = null;
                    if (this.weakRefToBindingObj != null)
                    {
                        if (!this.weakRefToBindingObj.TryGetTarget(out bindingObject))
                        {
                            // The binding object has been collected - clear our reference to it and release children
                            this.weakRefToBindingObj = null;
                            this.ReleaseAllListeners();
                        }

                    }
                    return bindingObject;
                }

                /// <summary>
                /// Passes null to every UpdateChildListeners_ method, starting with the root and
                /// then the catalog, movements and product paths. It is called from
                /// TryGetBindingObject once the bindings object has been collected.
                /// </summary>
                public void ReleaseAllListeners()
                {
                    this.UpdateChildListeners_(null);
                    this.UpdateChildListeners_CatalogViewModel(null);
                    this.UpdateChildListeners_MovementsViewModel(null);
                    this.UpdateChildListeners_MovementsViewModel_Rows(null);
                    this.UpdateChildListeners_MovementsViewModel_GoToPageCommand(null);
                    this.UpdateChildListeners_MovementsViewModel_SortOptions(null);
                    this.UpdateChildListeners_MovementsViewModel_TypeOptions(null);
                    this.UpdateChildListeners_MovementsViewModel_ClearProductFilterCommand(null);
                    this.UpdateChildListeners_ViewModel(null);
                    this.UpdateChildListeners_ViewModel_Products(null);
                    this.UpdateChildListeners_ViewModel_GoToPageCommand(null);
                    this.UpdateChildListeners_ViewModel_SortOptions(null);
                    this.UpdateChildListeners_ViewModel_ReorderRowCommand(null);
                    this.UpdateChildListeners_ViewModel_Categories(null);
                    this.UpdateChildListeners_ViewModel_AddProductCommand(null);
                }
            }
        }
    }
}
