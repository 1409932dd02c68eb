/*
 * Keeps the bindings of ProductsPage current by listening for changes on the page's five
 * column-width dependency properties, on the catalogue and movements view models, and on the
 * collections and commands that the movements view model exposes. Every change handler follows the
 * same path: it fetches the bindings object, pushes each affected value into the matching Update_
 * method with DATA_CHANGED, and then calls CompleteUpdate so the batch is applied. The
 * UpdateChildListeners_ methods own all subscriptions. Each compares the incoming instance with
 * the one it remembers, detaches its handlers from the old instance and attaches them to the new
 * one. The token and cache fields are the shared state that lets a later call undo what an earlier
 * call attached, so a handler is never left on an object the bindings no longer read.
 */
#pragma warning disable 1591

namespace Valdarex.WinUI.Views
{
    /// <summary>
    /// ProductsPage
    /// </summary>
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.Valdarex_WinUIVtableClasses.Valdarex_WinUI_Views_ReportsHubPageWinRTTypeDetails))]
    public sealed partial class ProductsPage : 
        ViewModelPage, 
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// ProductsPage_obj1_Bindings
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.Valdarex_WinUIVtableClasses.Valdarex_WinUI_Views_AuditLogContent_AuditLogContent_obj1_BindingsWinRTTypeDetails))]
        private partial class ProductsPage_obj1_Bindings : 
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IProductsPage_Bindings
        {
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            private partial class ProductsPage_obj1_BindingsTracking
            {private global::System.Int64 tokenDPC_CategoryColumnWidth;
            
            /// <summary>
            /// Holds the token that RegisterPropertyChangedCallback returned for
            /// BrandColumnWidthProperty. UpdateChildListeners_ hands it back to
            /// UnregisterPropertyChangedCallback, so it must still hold the old registration's
            /// token when that call runs, or the old callback stays attached.
            /// </summary>
            private global::System.Int64 tokenDPC_BrandColumnWidth;
            
            /// <summary>
            /// Token for the PresentationColumnWidthProperty callback; it is written only in
            /// UpdateChildListeners_ and read there to unregister.
            /// </summary>
            private global::System.Int64 tokenDPC_PresentationColumnWidth;
            
            /// <summary>
            /// Token for the CostColumnWidthProperty callback, kept for the same unregister step as
            /// the other width tokens.
            /// </summary>
            private global::System.Int64 tokenDPC_CostColumnWidth;
            
            /// <summary>
            /// Token for the ActiveColumnWidthProperty callback. All five width tokens are replaced
            /// together, so they always refer to the same dataRoot.
            /// </summary>
            private global::System.Int64 tokenDPC_ActiveColumnWidth;
            
            /// <summary>
            /// The catalogue view model that PropertyChanged_CatalogViewModel is currently attached
            /// to, or null when none is attached. UpdateChildListeners_CatalogViewModel needs it to
            /// detach the handler before it subscribes to a different instance.
            /// </summary>
            private global::Valdarex.Ui.Core.Views.Products.ProductCatalogViewModel cache_CatalogViewModel;
            
            /// <summary>
            /// The movements view model currently feeding PropertyChanged_MovementsViewModel; null
            /// while nothing is subscribed.
            /// </summary>
            private global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel cache_MovementsViewModel;
            
            /// <summary>
            /// The Rows collection that two handlers are attached to at once: one for
            /// PropertyChanged and one for CollectionChanged. Both are removed and added together,
            /// so the pair never splits across two collections.
            /// </summary>
            private global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Movements.MovementRow> cache_MovementsViewModel_Rows;
            
            /// <summary>
            /// The page-navigation command whose PropertyChanged is observed. A change only
            /// triggers CompleteUpdate; no command state is copied into the bindings.
            /// </summary>
            private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<int> cache_MovementsViewModel_GoToPageCommand;
            
            /// <summary>
            /// The sort-option collection currently observed through both PropertyChanged and
            /// CollectionChanged.
            /// </summary>
            private global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Controls.SortOption> cache_MovementsViewModel_SortOptions;
            
            /// <summary>
            /// The movement-type option collection currently observed through both PropertyChanged
            /// and CollectionChanged.
            /// </summary>
            private global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Movements.MovementTypeOption> cache_MovementsViewModel_TypeOptions;
            
            /// <summary>
            /// The clear-product-filter command whose PropertyChanged is observed while it is the
            /// view model's current command.
            /// </summary>
            private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_MovementsViewModel_ClearProductFilterCommand;
            
                /// <summary>
                /// Callback to update binding when dependency property is changed.
                /// </summary>
                /// <param name="sender">Object that hosts the dependency property.</param>
                /// <param name="prop">Identifier of the dependency property that changed.</param>
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public void DependencyPropertyChanged_CategoryColumnWidth(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    // TryGetBindingObject supplies the bindings object this tracker serves. When
                    // it returns null the whole handler does nothing, so a change that arrives at
                    // that point is simply dropped.
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        // The width is read from the sender rather than from the callback
                        // arguments, because a DependencyPropertyChangedCallback receives only the
                        // sender and the property identifier, not the new value.
                        if (sender is ProductsPage instance)
                        {
                            // The current value of CategoryColumnWidth is passed through
                            // unchanged. No range check happens here, so a zero or negative width
                            // reaches the binding exactly as the page holds it.
                            bindings.Update_CategoryColumnWidth(instance.CategoryColumnWidth, DATA_CHANGED);
                        }
                        // CompleteUpdate runs even when the sender is not a ProductsPage, so the
                        // pending batch is finished whether or not a value was pushed.
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
            
                /// <summary>
                /// Callback to update binding when dependency property is changed.
                /// </summary>
                /// <param name="sender">Object that hosts the dependency property.</param>
                /// <param name="prop">Identifier of the dependency property that changed.</param>
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public void DependencyPropertyChanged_BrandColumnWidth(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    // The prop argument is never examined. Each callback is registered for exactly
                    // one property in UpdateChildListeners_, so the method itself decides which
                    // width to read.
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (sender is ProductsPage instance)
                        {
                            // Brand width changes take the same route as the category width,
                            // ending in a single CompleteUpdate call.
                            bindings.Update_BrandColumnWidth(instance.BrandColumnWidth, DATA_CHANGED);
                        }
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
            
                /// <summary>
                /// Callback to update binding when dependency property is changed.
                /// </summary>
                /// <param name="sender">Object that hosts the dependency property.</param>
                /// <param name="prop">Identifier of the dependency property that changed.</param>
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public void DependencyPropertyChanged_PresentationColumnWidth(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    // This handler fires only after UpdateChildListeners_ has registered it
                    // against PresentationColumnWidthProperty on the current dataRoot. Changes
                    // made before that registration never reach the bindings.
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (sender is ProductsPage instance)
                        {
                            // The presentation width is read again from the page at callback time,
                            // so a later change always supplies the newest value.
                            bindings.Update_PresentationColumnWidth(instance.PresentationColumnWidth, DATA_CHANGED);
                        }
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
            
                /// <summary>
                /// Callback to update binding when dependency property is changed.
                /// </summary>
                /// <param name="sender">Object that hosts the dependency property.</param>
                /// <param name="prop">Identifier of the dependency property that changed.</param>
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public void DependencyPropertyChanged_CostColumnWidth(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    // Cost width changes are forwarded one at a time. Changing two widths in a row
                    // produces two separate Update and CompleteUpdate rounds.
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (sender is ProductsPage instance)
                        {
                            // Only CostColumnWidth is refreshed here; the other four widths keep
                            // the values they were last given.
                            bindings.Update_CostColumnWidth(instance.CostColumnWidth, DATA_CHANGED);
                        }
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
            
                /// <summary>
                /// Callback to update binding when dependency property is changed.
                /// </summary>
                /// <param name="sender">Object that hosts the dependency property.</param>
                /// <param name="prop">Identifier of the dependency property that changed.</param>
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public void DependencyPropertyChanged_ActiveColumnWidth(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    // The Active width callback has the same lifetime as the other four width
                    // callbacks. All five are unregistered and registered together.
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (sender is ProductsPage instance)
                        {
                            // The Active width value is handed to the binding exactly as the page
                            // holds it.
                            bindings.Update_ActiveColumnWidth(instance.ActiveColumnWidth, DATA_CHANGED);
                        }
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
            
                /// <summary>
                /// Update binding and potential re-attach to nested dependency property changed callback.
                /// </summary>
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
                [global::System.Diagnostics.DebuggerNonUserCode]
                public void UpdateChildListeners_(ProductsPage obj)
                {
                    // With no bindings object, neither step runs: old callbacks stay registered
                    // and new ones are not added.
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        // The old callbacks are removed from the previous root, using the tokens
                        // saved by the last registration. On the first call dataRoot is null and
                        // this step is skipped, because no tokens exist yet.
                        if (bindings.dataRoot != null)
                        {
                            // Unregistering happens before any token field is overwritten below.
                            // Doing it the other way round would lose the only handle to the old
                            // callback.
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.CategoryColumnWidthProperty, tokenDPC_CategoryColumnWidth);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.BrandColumnWidthProperty, tokenDPC_BrandColumnWidth);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.PresentationColumnWidthProperty, tokenDPC_PresentationColumnWidth);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.CostColumnWidthProperty, tokenDPC_CostColumnWidth);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.ActiveColumnWidthProperty, tokenDPC_ActiveColumnWidth);
                        }
                        // When obj is null, the method only removes the old callbacks and attaches
                        // no new ones.
                        if (obj != null)
                        {
                            // dataRoot is set before registering, so the next call unregisters
                            // from the same object these tokens belong to.
                            bindings.dataRoot = obj;
                            // Each RegisterPropertyChangedCallback call returns a token that is
                            // stored in its own field. Every width property therefore gets its own
                            // handler and its own token.
                            tokenDPC_CategoryColumnWidth = obj.RegisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.CategoryColumnWidthProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback(DependencyPropertyChanged_CategoryColumnWidth));
                            tokenDPC_BrandColumnWidth = obj.RegisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.BrandColumnWidthProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback(DependencyPropertyChanged_BrandColumnWidth));
                            tokenDPC_PresentationColumnWidth = obj.RegisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.PresentationColumnWidthProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback(DependencyPropertyChanged_PresentationColumnWidth));
                            tokenDPC_CostColumnWidth = obj.RegisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.CostColumnWidthProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback(DependencyPropertyChanged_CostColumnWidth));
                            tokenDPC_ActiveColumnWidth = obj.RegisterPropertyChangedCallback(global::Valdarex.WinUI.Views.ProductsPage.ActiveColumnWidthProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback(DependencyPropertyChanged_ActiveColumnWidth));
                        }
                    }
                }
                /// <summary>
                /// Handles PropertyChanged from the catalogue view model and refreshes only the two
                /// tab flags the page binds to. All other property names are ignored.
                /// </summary>
                public void PropertyChanged_CatalogViewModel(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        // A null or empty property name means that every property may have
                        // changed, so both tab flags are read again and pushed.
                        if (string.IsNullOrEmpty(propName))
                        {
                            // The sender is checked against ProductCatalogViewModel before any
                            // flag is read; a sender of another type contributes no values.
                            if (sender is global::Valdarex.Ui.Core.Views.Products.ProductCatalogViewModel obj)
                            {
                                bindings.Update_CatalogViewModel_IsProductsTab(obj.IsProductsTab, DATA_CHANGED);
                                bindings.Update_CatalogViewModel_IsMovementsTab(obj.IsMovementsTab, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            // Property names are matched exactly and with case. For example, a
                            // change to "IsProductsTab" refreshes only that flag, while an
                            // unrelated name such as "Title" matches no case.
                            switch (propName)
                            {
                                case "IsProductsTab":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Products.ProductCatalogViewModel obj)
                                    {
                                        bindings.Update_CatalogViewModel_IsProductsTab(obj.IsProductsTab, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "IsMovementsTab":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Products.ProductCatalogViewModel obj)
                                    {
                                        bindings.Update_CatalogViewModel_IsMovementsTab(obj.IsMovementsTab, DATA_CHANGED);
                                    }
                                    break;
                                }
                            }
                        }
                        // CompleteUpdate runs after every event, even when the switch matched
                        // nothing, so an unrelated property change still closes a batch.
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Moves the PropertyChanged subscription to the given catalogue view model, using
                /// cache_CatalogViewModel as the record of what is currently attached.
                /// </summary>
                public void UpdateChildListeners_CatalogViewModel(global::Valdarex.Ui.Core.Views.Products.ProductCatalogViewModel obj)
                {
                    // Passing the same instance again does nothing. Without this check, a repeated
                    // call would attach the handler a second time and every change would be
                    // processed twice.
                    if (obj != cache_CatalogViewModel)
                    {
                        if (cache_CatalogViewModel != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_CatalogViewModel).PropertyChanged -= PropertyChanged_CatalogViewModel;
                            // The cache is cleared right after detaching, so a following null
                            // argument leaves no subscription and no stale reference behind.
                            cache_CatalogViewModel = null;
                        }
                        if (obj != null)
                        {
                            // The cache is written before the handler is attached, so the field
                            // names the instance carrying the handler at each point.
                            cache_CatalogViewModel = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_CatalogViewModel;
                        }
                    }
                }
                /// <summary>
                /// Handles PropertyChanged from the movements view model. It covers the paging,
                /// sorting, date, type and product-filter values and the commands that the page
                /// binds to.
                /// </summary>
                public void PropertyChanged_MovementsViewModel(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        // An empty or null name makes the handler refresh all nineteen bound
                        // values in one pass, followed by a single CompleteUpdate.
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                            {
                                bindings.Update_MovementsViewModel_TotalCount(obj.TotalCount, DATA_CHANGED);
                                // Rows is pushed as a reference here. Changes to its contents
                                // arrive separately through the Rows handlers further down.
                                bindings.Update_MovementsViewModel_Rows(obj.Rows, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_IsLoading(obj.IsLoading, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_CurrentPage(obj.CurrentPage, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_PageCount(obj.PageCount, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_RangeText(obj.RangeText, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_GoToPageCommand(obj.GoToPageCommand, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_SortOptions(obj.SortOptions, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_SelectedSort(obj.SelectedSort, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_FromDate(obj.FromDate, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_ToDate(obj.ToDate, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_TypeOptions(obj.TypeOptions, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_SelectedType(obj.SelectedType, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_ProductFilterName(obj.ProductFilterName, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_HasProductFilter(obj.HasProductFilter, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_ClearProductFilterCommand(obj.ClearProductFilterCommand, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_PrintCommand(obj.PrintCommand, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_CanTransfer(obj.CanTransfer, DATA_CHANGED);
                                bindings.Update_MovementsViewModel_NewTransferCommand(obj.NewTransferCommand, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            // A named change refreshes just the value with that name. For example,
                            // "CurrentPage" going from 1 to 2 sends only the new page number, and
                            // PageCount and RangeText are not read again.
                            switch (propName)
                            {
                                case "TotalCount":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_TotalCount(obj.TotalCount, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // This case fires only when the view model replaces the Rows
                                // collection itself. Adding or removing items in the same
                                // collection does not raise this name.
                                case "Rows":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_Rows(obj.Rows, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "IsLoading":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_IsLoading(obj.IsLoading, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "CurrentPage":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_CurrentPage(obj.CurrentPage, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "PageCount":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_PageCount(obj.PageCount, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "RangeText":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_RangeText(obj.RangeText, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // Only a new command instance on the view model reaches this case;
                                // state changes inside the command are handled by
                                // PropertyChanged_MovementsViewModel_GoToPageCommand.
                                case "GoToPageCommand":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_GoToPageCommand(obj.GoToPageCommand, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "SortOptions":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_SortOptions(obj.SortOptions, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "SelectedSort":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_SelectedSort(obj.SelectedSort, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "FromDate":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_FromDate(obj.FromDate, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "ToDate":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_ToDate(obj.ToDate, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "TypeOptions":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_TypeOptions(obj.TypeOptions, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "SelectedType":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_SelectedType(obj.SelectedType, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // The product-filter name and HasProductFilter are refreshed
                                // independently, so each one needs its own notification to update.
                                case "ProductFilterName":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_ProductFilterName(obj.ProductFilterName, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "HasProductFilter":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_HasProductFilter(obj.HasProductFilter, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "ClearProductFilterCommand":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_ClearProductFilterCommand(obj.ClearProductFilterCommand, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "PrintCommand":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_PrintCommand(obj.PrintCommand, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "CanTransfer":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_CanTransfer(obj.CanTransfer, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "NewTransferCommand":
                                {
                                    if (sender is global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                                    {
                                        bindings.Update_MovementsViewModel_NewTransferCommand(obj.NewTransferCommand, DATA_CHANGED);
                                    }
                                    break;
                                }
                            }
                        }
                        // CompleteUpdate runs once per event, whether the name matched a case or
                        // not.
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Moves the PropertyChanged subscription to the given movements view model,
                /// following the same cache-compare, detach and attach sequence used for the
                /// catalogue.
                /// </summary>
                public void UpdateChildListeners_MovementsViewModel(global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel obj)
                {
                    // Reference comparison: an identical instance is left alone, while a different
                    // instance, even an equal one, is resubscribed.
                    if (obj != cache_MovementsViewModel)
                    {
                        if (cache_MovementsViewModel != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_MovementsViewModel).PropertyChanged -= PropertyChanged_MovementsViewModel;
                            cache_MovementsViewModel = null;
                        }
                        // A null argument leaves the tracker with no movements subscription until
                        // a non-null view model is passed.
                        if (obj != null)
                        {
                            cache_MovementsViewModel = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_MovementsViewModel;
                        }
                    }
                }
                /// <summary>
                /// Handles PropertyChanged raised by the Rows collection itself, where only "Count"
                /// is acted upon.
                /// </summary>
                public void PropertyChanged_MovementsViewModel_Rows(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        // An empty name is treated as a full refresh, which for this collection
                        // means pushing the current Count.
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (sender is global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Movements.MovementRow> obj)
                            {
                                bindings.Update_MovementsViewModel_Rows_Count(obj.Count, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            // ObservableCollection also raises "Item[]" on every change. That name
                            // matches no case and only leads to CompleteUpdate.
                            switch (propName)
                            {
                                case "Count":
                                {
                                    if (sender is global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Movements.MovementRow> obj)
                                    {
                                        bindings.Update_MovementsViewModel_Rows_Count(obj.Count, DATA_CHANGED);
                                    }
                                    break;
                                }
                            }
                        }
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Handles every CollectionChanged action on Rows (add, remove, replace, move,
                /// reset) by pushing the current Count. For example, adding one row to 20 first
                /// raises PropertyChanged "Count", which pushes 21, then "Item[]", then
                /// CollectionChanged, which pushes 21 again.
                /// </summary>
                public void CollectionChanged_MovementsViewModel_Rows(global::System.Object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (sender is global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Movements.MovementRow> obj)
                        {
                            // Count is read after the change has been applied, so Clear on a
                            // 20-row collection pushes 0.
                            bindings.Update_MovementsViewModel_Rows_Count(obj.Count, DATA_CHANGED);
                        }
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Moves both Rows subscriptions to the given collection. The old collection loses
                /// its PropertyChanged and CollectionChanged handlers before the new one receives
                /// them.
                /// </summary>
                public void UpdateChildListeners_MovementsViewModel_Rows(global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Movements.MovementRow> obj)
                {
                    // The same collection instance is left alone, so repeated calls do not stack
                    // handlers.
                    if (obj != cache_MovementsViewModel_Rows)
                    {
                        if (cache_MovementsViewModel_Rows != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_MovementsViewModel_Rows).PropertyChanged -= PropertyChanged_MovementsViewModel_Rows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)cache_MovementsViewModel_Rows).CollectionChanged -= CollectionChanged_MovementsViewModel_Rows;
                            cache_MovementsViewModel_Rows = null;
                        }
                        if (obj != null)
                        {
                            // Both interface casts act on an ObservableCollection, which
                            // implements INotifyPropertyChanged and INotifyCollectionChanged, so
                            // neither cast can fail.
                            cache_MovementsViewModel_Rows = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_MovementsViewModel_Rows;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_MovementsViewModel_Rows;
                        }
                    }
                }
                /// <summary>
                /// Any property change on the navigation command only closes a batch; nothing is
                /// read from the command. Running or finishing a page load therefore causes just a
                /// CompleteUpdate.
                /// </summary>
                public void PropertyChanged_MovementsViewModel_GoToPageCommand(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Moves the PropertyChanged subscription to the given navigation command.
                /// IAsyncRelayCommand inherits INotifyPropertyChanged, so the cast always succeeds.
                /// </summary>
                public void UpdateChildListeners_MovementsViewModel_GoToPageCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<int> obj)
                {
                    // The same command instance is left alone; a different instance is detached
                    // from the old command first.
                    if (obj != cache_MovementsViewModel_GoToPageCommand)
                    {
                        if (cache_MovementsViewModel_GoToPageCommand != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_MovementsViewModel_GoToPageCommand).PropertyChanged -= PropertyChanged_MovementsViewModel_GoToPageCommand;
                            cache_MovementsViewModel_GoToPageCommand = null;
                        }
                        if (obj != null)
                        {
                            cache_MovementsViewModel_GoToPageCommand = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_MovementsViewModel_GoToPageCommand;
                        }
                    }
                }
                /// <summary>
                /// PropertyChanged on the sort options collection, whether "Count" or "Item[]",
                /// leads only to CompleteUpdate, because no value from it is bound here.
                /// </summary>
                public void PropertyChanged_MovementsViewModel_SortOptions(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Every sort option collection change, such as adding or clearing options, ends in
                /// CompleteUpdate without any per-item update.
                /// </summary>
                public void CollectionChanged_MovementsViewModel_SortOptions(global::System.Object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Moves both collection subscriptions to the given sort options collection. Both
                /// handlers are removed from the previous collection first, in the same order used
                /// for Rows.
                /// </summary>
                public void UpdateChildListeners_MovementsViewModel_SortOptions(global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Controls.SortOption> obj)
                {
                    if (obj != cache_MovementsViewModel_SortOptions)
                    {
                        if (cache_MovementsViewModel_SortOptions != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_MovementsViewModel_SortOptions).PropertyChanged -= PropertyChanged_MovementsViewModel_SortOptions;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)cache_MovementsViewModel_SortOptions).CollectionChanged -= CollectionChanged_MovementsViewModel_SortOptions;
                            cache_MovementsViewModel_SortOptions = null;
                        }
                        if (obj != null)
                        {
                            cache_MovementsViewModel_SortOptions = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_MovementsViewModel_SortOptions;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_MovementsViewModel_SortOptions;
                        }
                    }
                }
                /// <summary>
                /// PropertyChanged on the type options collection triggers only CompleteUpdate, the
                /// same as for the sort options.
                /// </summary>
                public void PropertyChanged_MovementsViewModel_TypeOptions(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Adding, removing or resetting type options only closes the pending batch.
                /// </summary>
                public void CollectionChanged_MovementsViewModel_TypeOptions(global::System.Object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Moves both subscriptions to the given type options collection, keeping
                /// cache_MovementsViewModel_TypeOptions as the one instance carrying the handlers.
                /// </summary>
                public void UpdateChildListeners_MovementsViewModel_TypeOptions(global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Movements.MovementTypeOption> obj)
                {
                    // The same collection is left alone, so each collection has at most one pair
                    // of handlers from this tracker.
                    if (obj != cache_MovementsViewModel_TypeOptions)
                    {
                        if (cache_MovementsViewModel_TypeOptions != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_MovementsViewModel_TypeOptions).PropertyChanged -= PropertyChanged_MovementsViewModel_TypeOptions;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)cache_MovementsViewModel_TypeOptions).CollectionChanged -= CollectionChanged_MovementsViewModel_TypeOptions;
                            cache_MovementsViewModel_TypeOptions = null;
                        }
                        if (obj != null)
                        {
                            cache_MovementsViewModel_TypeOptions = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_MovementsViewModel_TypeOptions;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_MovementsViewModel_TypeOptions;
                        }
                    }
                }
                /// <summary>
                /// Any property change on the clear-product-filter command only calls
                /// CompleteUpdate; no command value is copied.
                /// </summary>
                public void PropertyChanged_MovementsViewModel_ClearProductFilterCommand(global::System.Object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    ProductsPage_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Moves the PropertyChanged subscription to the given clear-product-filter
                /// command. The non-generic IAsyncRelayCommand also inherits
                /// INotifyPropertyChanged.
                /// </summary>
                public void UpdateChildListeners_MovementsViewModel_ClearProductFilterCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
                {
                    if (obj != cache_MovementsViewModel_ClearProductFilterCommand)
                    {
                        if (cache_MovementsViewModel_ClearProductFilterCommand != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_MovementsViewModel_ClearProductFilterCommand).PropertyChanged -= PropertyChanged_MovementsViewModel_ClearProductFilterCommand;
                            cache_MovementsViewModel_ClearProductFilterCommand = null;
                        }
                        if (obj != null)
                        {
                            // The cache is set before attaching, matching the order used for the
                            // other cached instances.
                            cache_MovementsViewModel_ClearProductFilterCommand = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_MovementsViewModel_ClearProductFilterCommand;
                        }
                    }
                }
            }
        }
    }
}

#pragma warning restore 1591
