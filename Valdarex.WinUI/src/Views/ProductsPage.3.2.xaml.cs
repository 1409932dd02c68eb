/*
 * Binds one item template to a ProductRow. Connect stores the template's elements by connection
 * id. A row then becomes the data root, either through the root Border's DataContextChanged event
 * or through ProcessBindings during list container phases. Each update walks the row from the top:
 * plain values such as the ToggleSwitch state and the action buttons' command parameter are
 * written straight to their elements, while values computed by static helper functions are queued
 * by name in PendingFunctionBindings and drained by CompleteUpdate. The dataRoot field, the
 * tracking object and the initialized and removedDataContextHandler flags are shared by every
 * path, and Connect must run before any update so the element fields are set.
 */
namespace Valdarex.WinUI.Views;

public sealed partial class ProductsPage : global::Valdarex.WinUI.Views.ViewModelPage, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// ProductsPage_obj35_Bindings
    /// </summary>
    private partial class ProductsPage_obj35_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IProductsPage_Bindings
    {
        public ProductsPage_obj35_Bindings()
        {
            // The tracking object is created with this instance and is used by SetDataRoot,
            // Recycle and StopTracking, which all call ReleaseAllListeners on it, so it has to
            // exist before any of those paths can run.
            bindingsTracking = new ProductsPage_obj35_BindingsTracking(this);
        }

        /// <summary>
        /// Stores each element handed in under its connection id. Ids without a case, such as 36 or
        /// 43, fall to the default branch and are ignored, so a field whose id never arrives stays
        /// null and the setter calls below receive null for it.
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
                default:
                    break;
                case 35:
                    // The root Border is the only element held through a WeakReference, so every
                    // later use reads Target and pattern-matches it, skipping the work when the
                    // Border is no longer available; the other elements are kept in ordinary
                    // fields.
                    this.obj35 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target));
                    break;
                case 37:
                    this.obj37 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 38:
                    this.obj38 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 39:
                    this.obj39 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 40:
                    this.obj40 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 41:
                    this.obj41 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    break;
                case 42:
                    this.obj42 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.RowActionButtons>(target);
                    break;
                case 44:
                    this.obj44 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 45:
                    this.obj45 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Documents.Run>(target);
                    break;
                case 46:
                    this.obj46 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 47:
                    this.obj47 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 48:
                    this.obj48 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 49:
                    this.obj49 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 50:
                    this.obj50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 51:
                    this.obj51 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.ProductPhoto>(target);
                    break;
                case 52:
                    this.obj52 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 53:
                    this.obj53 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 54:
                    this.obj54 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 55:
                    this.obj55 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
            }
        }

        /// <summary>
        /// No connection id in this template yields a separate connector, so the result is null
        /// whatever id or target is passed.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null;
        }

        /// <summary>
        /// A full update runs only when the new DataContext is non-null. A null DataContext still
        /// releases the tracked listeners inside SetDataRoot, but it leaves dataRoot and every
        /// bound element showing the previous row's values.
        /// </summary>
        public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
        {
            if (SetDataRoot(args.NewValue))
            {
                Update();
            }
        }

        /// <summary>
        /// Forwards the container's item, index and phase to the four-argument overload and returns
        /// the phase it reports; that overload sets nextPhase to -1 on every path, so this method
        /// always returns -1 and asks for no later phase.
        /// </summary>
        public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            int nextPhase = -1;
            ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
            return nextPhase;
        }

        /// <summary>
        /// Only releases listeners through Recycle; dataRoot, the initialized flag and the values
        /// already written to the elements are left as they are until the next ProcessBindings
        /// pass.
        /// </summary>
        public void ResetTemplate()
        {
            Recycle();
        }

        /// <summary>
        /// Entry point for list containers; the phase argument is the container phase number,
        /// turned into a bit mask before the walk so that only bindings registered for that phase
        /// are written.
        /// </summary>
        public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
        {
            nextPhase = -1;
            // Phase 0 is the first pass for a container: the item becomes the data root and the
            // bindings count as initialized, so a later Initialize call does no extra update.
            if (phase == (0))
            {
                nextPhase = -1;
                SetDataRoot(item);
                // The DataContextChanged subscription on the root Border is dropped once per
                // binding object, so afterwards the container's item, not DataContext changes,
                // drives updates.
                if (!removedDataContextHandler)
                {
                    // The flag is set before the Border is checked, so if the weak reference has
                    // already lost its target the handler is not removed and no later pass tries
                    // again.
                    removedDataContextHandler = true;
                    if (this.obj35.Target is global::Microsoft.UI.Xaml.Controls.Border element35)
                    {
                        element35.DataContextChanged -= this.DataContextChangedHandler;
                    }
                }
                initialized = true;
            }
            
            // The phase number becomes a single bit: phase 0 gives 1 << 0 = 1, which matches the
            // (1 << 0) part of every mask in the update methods, so all bindings are written;
            // phase 2 gives 4, which matches none of the (1 << 0) tests, so nothing is written
            // unless NOT_PHASED shares that bit. For phases other than 0 the item is still cast
            // and walked, although dataRoot is not replaced.
            Update_(global::WinRT.CastExtensions.As<global::Valdarex.Ui.Core.Views.Products.ProductRow>(item), 1 << (int)phase);
        }

        /// <summary>
        /// Releases listeners but leaves initialized set, unlike StopTracking, so a recycled
        /// container does not trigger a full update through Initialize.
        /// </summary>
        public void Recycle()
        {
            bindingsTracking.ReleaseAllListeners();
        }

        //
        // Initialize (if needed) all bindings that have not been yet been
        // initialized, ex: OneTime bindings, function bindings that take parameters.
        //
        public void Initialize()
        {
            // Runs a full update only while the flag is false, that is before any phase-0 pass,
            // Update call or earlier Initialize, or after StopTracking has cleared it.
            if (!initialized)
            {
                Update();
            }
        }

        public void Update()
        {

            // NOT_PHASED makes every mask test of the form NOT_PHASED | (1 << 0) pass, so all
            // bindings are written from dataRoot. If no root has been set yet, dataRoot is null:
            // Update_ then only sets the command parameter to null, and each queued function
            // returns early.
            Update_(this.dataRoot, NOT_PHASED);
            initialized = true;
        }

        /// <summary>
        /// Besides releasing listeners it clears initialized, so the next Initialize call rebuilds
        /// every binding from dataRoot.
        /// </summary>
        public void StopTracking()
        {
            bindingsTracking.ReleaseAllListeners();
            initialized = false;
        }

        public void DisconnectUnloadedObject(int connectionId)
        {
            // This template has no elements that can be unloaded and reloaded separately, so every
            // call throws ArgumentException, whatever the id.
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

        public bool SetDataRoot(object newDataRoot)
        {
            // Listeners are released on every call, even when the new root turns out to be null
            // and is then rejected.
            bindingsTracking.ReleaseAllListeners();
            // A null root returns false and keeps the previous dataRoot, while a non-null one is
            // cast to ProductRow and returns true; DataContextChangedHandler uses that result to
            // decide whether to update.
            if (newDataRoot != null)
            {
                dataRoot = global::WinRT.CastExtensions.As<global::Valdarex.Ui.Core.Views.Products.ProductRow>(newDataRoot);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Succeeds only when both the row and its Product are non-null; on failure val is false,
        /// but the caller returns before using it, so the ToggleSwitch-related opacity is not reset
        /// to a default.
        /// </summary>
        private bool TryGet_Product_Active(out global::System.Boolean val)
        {
            if (TryGet_Product(out global::Valdarex.Catalog.Entities.Product result) && result != null)
            {
                val = result.Active;
                return true;
            }
            val = default(global::System.Boolean);
            return false;
        }

        /// <summary>
        /// The base of every Product getter. It reports success whenever a row exists, even if
        /// row.Product is null, so each getter built on it checks its own result for null before
        /// reading a member.
        /// </summary>
        private bool TryGet_Product(out global::Valdarex.Catalog.Entities.Product val)
        {
            if (TryGet_(out global::Valdarex.Ui.Core.Views.Products.ProductRow result) && result != null)
            {
                val = result.Product;
                return true;
            }
            val = default(global::Valdarex.Catalog.Entities.Product);
            return false;
        }

        /// <summary>
        /// Always reports success, even when dataRoot is null, so the null test for the row lives
        /// in each caller as result != null.
        /// </summary>
        private bool TryGet_(out global::Valdarex.Ui.Core.Views.Products.ProductRow val)
        {
            
            val = this.dataRoot;
            
            
            return true;
        }

        /// <summary>
        /// Succeeds whenever a Product exists, even if its Brand is null, so BrandName can be
        /// called with a null Brand, for example when the root update queues it for a product
        /// without a brand.
        /// </summary>
        private bool TryGet_Product_Brand(out global::Valdarex.Catalog.Entities.Brand val)
        {
            if (TryGet_Product(out global::Valdarex.Catalog.Entities.Product result) && result != null)
            {
                val = result.Brand;
                return true;
            }
            val = default(global::Valdarex.Catalog.Entities.Brand);
            return false;
        }

        /// <summary>
        /// Content is a nullable decimal: a Product with no Content still yields success with val
        /// null, so FormatPresentation can receive a null quantity alongside a valid abbreviation.
        /// </summary>
        private bool TryGet_Product_Content(out global::System.Nullable<decimal> val)
        {
            if (TryGet_Product(out global::Valdarex.Catalog.Entities.Product result) && result != null)
            {
                val = result.Content;
                return true;
            }
            val = default(global::System.Nullable<decimal>);
            return false;
        }

        /// <summary>
        /// A three-link chain, row then Product then UnitOfMeasure: it fails if any of them is
        /// null, and otherwise succeeds with an Abbreviation that may itself be null.
        /// </summary>
        private bool TryGet_Product_UnitOfMeasure_Abbreviation(out global::System.String val)
        {
            if (TryGet_Product_UnitOfMeasure(out global::Valdarex.Catalog.Entities.UnitOfMeasure result) && result != null)
            {
                val = result.Abbreviation;
                return true;
            }
            val = default(global::System.String);
            return false;
        }

        /// <summary>
        /// Fails when the row or Product is missing; a Product whose UnitOfMeasure is null still
        /// succeeds with val null, and TryGet_Product_UnitOfMeasure_Abbreviation then stops at its
        /// own null check.
        /// </summary>
        private bool TryGet_Product_UnitOfMeasure(out global::Valdarex.Catalog.Entities.UnitOfMeasure val)
        {
            if (TryGet_Product(out global::Valdarex.Catalog.Entities.Product result) && result != null)
            {
                val = result.UnitOfMeasure;
                return true;
            }
            val = default(global::Valdarex.Catalog.Entities.UnitOfMeasure);
            return false;
        }

        /// <summary>
        /// The row-level getters (CanSeeCost, UnitCost, Price, Stock, IsLow, CanReorder) read
        /// directly from dataRoot and fail only when it is null.
        /// </summary>
        private bool TryGet_CanSeeCost(out global::System.Boolean val)
        {
            if (TryGet_(out global::Valdarex.Ui.Core.Views.Products.ProductRow result) && result != null)
            {
                val = result.CanSeeCost;
                return true;
            }
            val = default(global::System.Boolean);
            return false;
        }

        /// <summary>
        /// Success does not mean a value is present: a row whose UnitCost is null returns true with
        /// val null, and FormatMoney receives that null.
        /// </summary>
        private bool TryGet_UnitCost(out global::System.Nullable<decimal> val)
        {
            if (TryGet_(out global::Valdarex.Ui.Core.Views.Products.ProductRow result) && result != null)
            {
                val = result.UnitCost;
                return true;
            }
            val = default(global::System.Nullable<decimal>);
            return false;
        }

        /// <summary>
        /// Works the same way as UnitCost: a row with Price null gives true and null, so the price
        /// text is still recomputed from a null input.
        /// </summary>
        private bool TryGet_Price(out global::System.Nullable<decimal> val)
        {
            if (TryGet_(out global::Valdarex.Ui.Core.Views.Products.ProductRow result) && result != null)
            {
                val = result.Price;
                return true;
            }
            val = default(global::System.Nullable<decimal>);
            return false;
        }

        /// <summary>
        /// Stock feeds five functions; for a row with Stock null this returns true with null, and
        /// each of those functions is called with it when queued from the root.
        /// </summary>
        private bool TryGet_Stock(out global::System.Nullable<decimal> val)
        {
            if (TryGet_(out global::Valdarex.Ui.Core.Views.Products.ProductRow result) && result != null)
            {
                val = result.Stock;
                return true;
            }
            val = default(global::System.Nullable<decimal>);
            return false;
        }

        /// <summary>
        /// MinStock is a plain decimal, so once the row and Product exist the value is always
        /// present; the default 0 on failure is never passed on, because the caller returns first.
        /// </summary>
        private bool TryGet_Product_MinStock(out global::System.Decimal val)
        {
            if (TryGet_Product(out global::Valdarex.Catalog.Entities.Product result) && result != null)
            {
                val = result.MinStock;
                return true;
            }
            val = default(global::System.Decimal);
            return false;
        }

        /// <summary>
        /// Read from the row itself, not from Product; it is paired with Stock in the warning-chip
        /// and stock-brush functions, and both fail together only when dataRoot is null.
        /// </summary>
        private bool TryGet_IsLow(out global::System.Boolean val)
        {
            if (TryGet_(out global::Valdarex.Ui.Core.Views.Products.ProductRow result) && result != null)
            {
                val = result.IsLow;
                return true;
            }
            val = default(global::System.Boolean);
            return false;
        }

        /// <summary>
        /// Succeeds with a possibly null Category whenever a Product exists, so CategoryName may
        /// receive null.
        /// </summary>
        private bool TryGet_Product_Category(out global::Valdarex.Catalog.Entities.Category val)
        {
            if (TryGet_Product(out global::Valdarex.Catalog.Entities.Product result) && result != null)
            {
                val = result.Category;
                return true;
            }
            val = default(global::Valdarex.Catalog.Entities.Category);
            return false;
        }

        /// <summary>
        /// Reads the row-level CanReorder flag, which drives the visibility of obj50.
        /// </summary>
        private bool TryGet_CanReorder(out global::System.Boolean val)
        {
            if (TryGet_(out global::Valdarex.Ui.Core.Views.Products.ProductRow result) && result != null)
            {
                val = result.CanReorder;
                return true;
            }
            val = default(global::System.Boolean);
            return false;
        }

        /// <summary>
        /// A Product with no barcode yields success with a null string, which is handed unchanged
        /// to StringToVisibility.
        /// </summary>
        private bool TryGet_Product_Barcode(out global::System.String val)
        {
            if (TryGet_Product(out global::Valdarex.Catalog.Entities.Product result) && result != null)
            {
                val = result.Barcode;
                return true;
            }
            val = default(global::System.String);
            return false;
        }

        /// <summary>
        /// Fails only for a missing row or Product; the bool then drives obj54's visibility.
        /// </summary>
        private bool TryGet_Product_IsPinned(out global::System.Boolean val)
        {
            if (TryGet_Product(out global::Valdarex.Catalog.Entities.Product result) && result != null)
            {
                val = result.IsPinned;
                return true;
            }
            val = default(global::System.Boolean);
            return false;
        }

        /// <summary>
        /// Fails only for a missing row or Product; the bool then drives obj55's visibility.
        /// </summary>
        private bool TryGet_Product_IsSupply(out global::System.Boolean val)
        {
            if (TryGet_Product(out global::Valdarex.Catalog.Entities.Product result) && result != null)
            {
                val = result.IsSupply;
                return true;
            }
            val = default(global::System.Boolean);
            return false;
        }

        /// <summary>
        /// Each Invoke method reads its inputs through the getter chain and returns without
        /// touching the target when a link is missing, so the element keeps whatever value it had
        /// before; here the Product.Active bool is passed to ActiveOpacity and the double result
        /// goes to the root Border's Opacity.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_ActiveOpacity_3034399320(int phase)
        {
            
            bool val;
            if (!TryGet_Product_Active(out val))
            {
                return;
            }
            double result = global::Valdarex.WinUI.Views.ProductsPage.ActiveOpacity(val);

            // Update the UIElement.Opacity property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // The Border is reached through the weak reference, so when it is gone the opacity
                // is computed but not applied.
                if (this.obj35.Target is global::Microsoft.UI.Xaml.Controls.Border element35)
                {
                    global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(element35, result);
                }
            }
        }
        /// <summary>
        /// Passes the Product's Brand, which may be null, to BrandName and writes the returned
        /// string to obj37's Text.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_BrandName_3338656731(int phase)
        {
            
            global::Valdarex.Catalog.Entities.Brand val;
            if (!TryGet_Product_Brand(out val))
            {
                return;
            }
            string result = global::Valdarex.WinUI.Views.ProductsPage.BrandName(val);

            // Update the TextBlock.Text property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj37, result, null);
            }
        }
        /// <summary>
        /// Both inputs must be read: a Product without a UnitOfMeasure stops at the second getter
        /// and obj38 keeps its old text, while a Product with a null Content still reaches
        /// FormatPresentation with val null.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133(int phase)
        {
            
            global::System.Nullable<decimal> val;
            if (!TryGet_Product_Content(out val))
            {
                return;
            }
            string val2;
            if (!TryGet_Product_UnitOfMeasure_Abbreviation(out val2))
            {
                return;
            }
            string result = global::Valdarex.WinUI.Views.ProductsPage.FormatPresentation(val, val2);

            // Update the TextBlock.Text property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj38, result, null);
            }
        }
        /// <summary>
        /// Drives only the Visibility of obj39; the same TextBlock also gets its Text from UnitCost
        /// in the next method, and the two run independently, so hiding it does not clear the cost
        /// text.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2767943658(int phase)
        {
            
            bool val;
            if (!TryGet_CanSeeCost(out val))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(val);

            // Update the UIElement.Visibility property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj39, result);
            }
        }
        /// <summary>
        /// Formats the row's UnitCost, possibly null, into obj39's Text; this runs even when
        /// CanSeeCost hides that TextBlock.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_3208059261(int phase)
        {
            
            global::System.Nullable<decimal> val;
            if (!TryGet_UnitCost(out val))
            {
                return;
            }
            string result = global::Valdarex.WinUI.Views.ProductsPage.FormatMoney(val);

            // Update the TextBlock.Text property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj39, result, null);
            }
        }
        /// <summary>
        /// Uses the same FormatMoney function as the cost binding but reads Price and writes obj40,
        /// and it is queued under its own name, so both run in the same drain.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_2348069821(int phase)
        {
            
            global::System.Nullable<decimal> val;
            if (!TryGet_Price(out val))
            {
                return;
            }
            string result = global::Valdarex.WinUI.Views.ProductsPage.FormatMoney(val);

            // Update the TextBlock.Text property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj40, result, null);
            }
        }
        /// <summary>
        /// Visibility here depends on the row's Stock, not on MinStock, so a null Stock still
        /// reaches MinStockSubtitleVisibility when the root queues this function.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_MinStockSubtitleVisibility_580213292(int phase)
        {
            
            global::System.Nullable<decimal> val;
            if (!TryGet_Stock(out val))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = global::Valdarex.WinUI.Views.ProductsPage.MinStockSubtitleVisibility(val);

            // Update the UIElement.Visibility property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj44, result);
            }
        }
        /// <summary>
        /// MinStock is non-nullable, so once a Product exists FormatMinStock always receives a
        /// number and the Run obj45 is always rewritten.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_FormatMinStock_3581557220(int phase)
        {
            
            decimal val;
            if (!TryGet_Product_MinStock(out val))
            {
                return;
            }
            string result = global::Valdarex.WinUI.Views.ProductsPage.FormatMinStock(val);

            // Update the Run.Text property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Documents_Run_Text(obj45, result, null);
            }
        }
        /// <summary>
        /// Stock alone decides obj46's visibility; the warning chip below also uses IsLow.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_StockDangerChipVisibility_580213292(int phase)
        {
            
            global::System.Nullable<decimal> val;
            if (!TryGet_Stock(out val))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = global::Valdarex.WinUI.Views.ProductsPage.StockDangerChipVisibility(val);

            // Update the UIElement.Visibility property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj46, result);
            }
        }
        /// <summary>
        /// Needs both Stock and IsLow; since both come from the row, the only way to stop here is a
        /// null dataRoot.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_StockWarningChipVisibility_3379307790(int phase)
        {
            
            global::System.Nullable<decimal> val;
            if (!TryGet_Stock(out val))
            {
                return;
            }
            bool val2;
            if (!TryGet_IsLow(out val2))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = global::Valdarex.WinUI.Views.ProductsPage.StockWarningChipVisibility(val, val2);

            // Update the UIElement.Visibility property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj47, result);
            }
        }
        /// <summary>
        /// Writes obj48's Foreground from Stock and IsLow, while the next method writes obj48's
        /// Text from Stock alone; both are queued under different names and both run in one drain.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_StockNumberBrush_3379307790(int phase)
        {
            
            global::System.Nullable<decimal> val;
            if (!TryGet_Stock(out val))
            {
                return;
            }
            bool val2;
            if (!TryGet_IsLow(out val2))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Media.Brush result = global::Valdarex.WinUI.Views.ProductsPage.StockNumberBrush(val, val2);

            // Update the TextBlock.Foreground property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(obj48, result, null);
            }
        }
        /// <summary>
        /// Sets the number text on the same TextBlock whose brush was set by StockNumberBrush; a
        /// null Stock is passed through to StockNumberText.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_StockNumberText_580213292(int phase)
        {
            
            global::System.Nullable<decimal> val;
            if (!TryGet_Stock(out val))
            {
                return;
            }
            string result = global::Valdarex.WinUI.Views.ProductsPage.StockNumberText(val);

            // Update the TextBlock.Text property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj48, result, null);
            }
        }
        /// <summary>
        /// Passes a possibly null Category to CategoryName and writes the string to obj49.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Views_ProductsPage_M_CategoryName_1943495722(int phase)
        {
            
            global::Valdarex.Catalog.Entities.Category val;
            if (!TryGet_Product_Category(out val))
            {
                return;
            }
            string result = global::Valdarex.WinUI.Views.ProductsPage.CategoryName(val);

            // Update the TextBlock.Text property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj49, result, null);
            }
        }
        /// <summary>
        /// Converts the row's CanReorder flag with BoolToVisibility and applies it to obj50.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_3873889285(int phase)
        {
            
            bool val;
            if (!TryGet_CanReorder(out val))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(val);

            // Update the UIElement.Visibility property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj50, result);
            }
        }
        /// <summary>
        /// A null or otherwise unset barcode string is given as is to StringToVisibility, and its
        /// result controls obj52.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1927066094(int phase)
        {
            
            string val;
            if (!TryGet_Product_Barcode(out val))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = global::Valdarex.WinUI.Controls.VisibilityHelpers.StringToVisibility(val);

            // Update the UIElement.Visibility property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj52, result);
            }
        }
        /// <summary>
        /// The pinned flag on Product, converted by BoolToVisibility, controls obj54.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_601937540(int phase)
        {
            
            bool val;
            if (!TryGet_Product_IsPinned(out val))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(val);

            // Update the UIElement.Visibility property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj54, result);
            }
        }
        /// <summary>
        /// The supply flag on Product, converted by BoolToVisibility, controls obj55.
        /// </summary>
        private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2371275869(int phase)
        {
            
            bool val;
            if (!TryGet_Product_IsSupply(out val))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility result = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(val);

            // Update the UIElement.Visibility property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj55, result);
            }
        }

        // CompleteUpdate
        private void CompleteUpdate(int phase)
        {
            // Handle any functions that must be evaluated after all other bindings.
            var __pendingFunctionBindings = PendingFunctionBindings;

            // The queue is swapped for a new empty dictionary before it is drained, so a function
            // registered during the loop goes into the new one instead of modifying the dictionary
            // being enumerated, which would throw; such entries wait for the next CompleteUpdate.
            PendingFunctionBindings = [];

            // Each name appears once, so a function scheduled several times in one pass runs once:
            // FormatPresentation is registered from Content, from Abbreviation and from the root,
            // yet is invoked a single time with the same phase.
            foreach (var kvp in __pendingFunctionBindings)
            {
                kvp.Value.Invoke(phase);
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value item has changed: item.
        /// Description: Update _root.
        /// </summary>
        private void Update_(global::Valdarex.Ui.Core.Views.Products.ProductRow obj, int phase)
        {
            // With a null row, the member updates are skipped, but the command parameter is still
            // set (to null) and every function is still queued; each queued function then finds
            // the row missing and returns without writing.
            if (obj != null)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    Update_Product(obj.Product, phase);
                    Update_CanSeeCost(obj.CanSeeCost, phase);
                    Update_UnitCost(obj.UnitCost, phase);
                    Update_Price(obj.Price, phase);
                    Update_Stock(obj.Stock, phase);
                    Update_IsLow(obj.IsLow, phase);
                    Update_CanReorder(obj.CanReorder, phase);
                    Update_Thumbnail(obj.Thumbnail, phase);
                }
            }
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // The action buttons receive the whole ProductRow as their command parameter,
                // rather than any single member, and it is rewritten on every phase-0 or unphased
                // pass.
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_RowActionButtons_CommandParameter(obj42, obj, null);
            }
            // Update_Valdarex_WinUI_Views_ProductsPage_M_ActiveOpacity_3034399320
            Update_Valdarex_WinUI_Views_ProductsPage_M_ActiveOpacity_3034399320(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_BrandName_3338656731
            Update_Valdarex_WinUI_Views_ProductsPage_M_BrandName_3338656731(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133
            Update_Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133(phase);
            // Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2767943658
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2767943658(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_3208059261
            Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_3208059261(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_2348069821
            Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_2348069821(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_MinStockSubtitleVisibility_580213292
            Update_Valdarex_WinUI_Views_ProductsPage_M_MinStockSubtitleVisibility_580213292(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMinStock_3581557220
            Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMinStock_3581557220(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_StockDangerChipVisibility_580213292
            Update_Valdarex_WinUI_Views_ProductsPage_M_StockDangerChipVisibility_580213292(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_StockWarningChipVisibility_3379307790
            Update_Valdarex_WinUI_Views_ProductsPage_M_StockWarningChipVisibility_3379307790(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_StockNumberBrush_3379307790
            Update_Valdarex_WinUI_Views_ProductsPage_M_StockNumberBrush_3379307790(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_StockNumberText_580213292
            Update_Valdarex_WinUI_Views_ProductsPage_M_StockNumberText_580213292(phase);
            // Update_Valdarex_WinUI_Views_ProductsPage_M_CategoryName_1943495722
            Update_Valdarex_WinUI_Views_ProductsPage_M_CategoryName_1943495722(phase);
            // Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_3873889285
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_3873889285(phase);
            // Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1927066094
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1927066094(phase);
            // Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_601937540
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_601937540(phase);
            // Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2371275869
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2371275869(phase);
            // The root queues every function binding itself, on top of the member-level queuing,
            // so functions whose inputs are null members, such as a missing Brand or Stock, still
            // run; CompleteUpdate then invokes them all after the direct writes.
            CompleteUpdate(phase);
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value item has changed: Product.
        /// Description: Update Product.
        /// </summary>
        private void Update_Product(global::Valdarex.Catalog.Entities.Product obj, int phase)
        {
            // When Product is null nothing beneath it is updated, not even the ToggleSwitch, and
            // the Product-based functions queued by the root fail at their null check and leave
            // their targets unchanged.
            if (obj != null)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Value-typed members such as Active and MinStock always queue their
                    // functions, while reference and nullable members do so only when non-null.
                    Update_Product_Active((global::System.Boolean)(obj.Active), phase);
                    Update_Product_Brand((global::Valdarex.Catalog.Entities.Brand)(obj.Brand), phase);
                    Update_Product_Content((global::System.Nullable<decimal>)(obj.Content), phase);
                    Update_Product_UnitOfMeasure((global::Valdarex.Catalog.Entities.UnitOfMeasure)(obj.UnitOfMeasure), phase);
                    Update_Product_MinStock((global::System.Decimal)(obj.MinStock), phase);
                    Update_Product_Category((global::Valdarex.Catalog.Entities.Category)(obj.Category), phase);
                    Update_Product_Barcode((global::System.String)(obj.Barcode), phase);
                    Update_Product_Name((global::System.String)(obj.Name), phase);
                    Update_Product_IsPinned((global::System.Boolean)(obj.IsPinned), phase);
                    Update_Product_IsSupply((global::System.Boolean)(obj.IsSupply), phase);
                }
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value Product.Active has changed: Product.Active.
        /// Description: Update Product.Active.
        /// Description: Evaluate ActiveOpacity, phases: 0,
        /// Description: Evaluate Active, phases: 0.
        /// </summary>
        private void Update_Product_Active(System.Boolean obj, int phase)
        {
            // Update_Valdarex_WinUI_Views_ProductsPage_M_ActiveOpacity_3034399320
            Update_Valdarex_WinUI_Views_ProductsPage_M_ActiveOpacity_3034399320(phase);

            // Update the ToggleSwitch.IsOn property
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // The Active bool goes straight to obj41's IsOn, with no function in between, on
                // every phase-0 or unphased pass.
                global::Valdarex.WinUI.Views.ProductsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(obj41, obj);
            }
        }
        /// <summary>
        /// Registration under a fixed name means repeated calls in one pass overwrite a single
        /// entry; the delegate itself only runs later in CompleteUpdate.
        /// </summary>
        private void Update_Valdarex_WinUI_Views_ProductsPage_M_ActiveOpacity_3034399320(int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Views_ProductsPage_M_ActiveOpacity_3034399320"] = this.Invoke_Valdarex_WinUI_Views_ProductsPage_M_ActiveOpacity_3034399320;
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value Product.Brand has changed: Product.Brand.
        /// Description: Update Product.Brand.
        /// Description: Evaluate BrandName, phases: 0,
        /// Description: Evaluate Brand, phases: 0.
        /// </summary>
        private void Update_Product_Brand(global::Valdarex.Catalog.Entities.Brand obj, int phase)
        {
            // A null Brand queues nothing here, but the root update queues BrandName anyway, so it
            // still runs with null.
            if (obj != null)
            {
                // Update_Valdarex_WinUI_Views_ProductsPage_M_BrandName_3338656731
                Update_Valdarex_WinUI_Views_ProductsPage_M_BrandName_3338656731(phase);
            }
        }
        /// <summary>
        /// Overwrites the single BrandName entry in the queue, so however many paths request it,
        /// BrandName runs once per drain.
        /// </summary>
        private void Update_Valdarex_WinUI_Views_ProductsPage_M_BrandName_3338656731(int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Views_ProductsPage_M_BrandName_3338656731"] = this.Invoke_Valdarex_WinUI_Views_ProductsPage_M_BrandName_3338656731;
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value Product.Content has changed: Product.Content.
        /// Description: Update Product.Content.
        /// Description: Evaluate FormatPresentation, phases: 0,
        /// Description: Evaluate Content, phases: 0.
        /// </summary>
        private void Update_Product_Content(System.Nullable<decimal> obj, int phase)
        {
            // For a nullable decimal this tests for a value, so a Product with no Content queues
            // FormatPresentation only through the root or the abbreviation path.
            if (obj != null)
            {
                // Update_Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133
                Update_Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133(phase);
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value Product.UnitOfMeasure has changed: Product.UnitOfMeasure.
        /// Description: Update Product.UnitOfMeasure.
        /// </summary>
        private void Update_Product_UnitOfMeasure(global::Valdarex.Catalog.Entities.UnitOfMeasure obj, int phase)
        {
            // When UnitOfMeasure is null the abbreviation step is skipped entirely, and the queued
            // FormatPresentation later stops at its abbreviation getter.
            if (obj != null)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    Update_Product_UnitOfMeasure_Abbreviation((global::System.String)(obj.Abbreviation), phase);
                }
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value Product.UnitOfMeasure.Abbreviation has changed: Product.UnitOfMeasure.Abbreviation.
        /// Description: Update Product.UnitOfMeasure.Abbreviation.
        /// Description: Evaluate FormatPresentation, phases: 0,
        /// Description: Evaluate Abbreviation, phases: 0.
        /// </summary>
        private void Update_Product_UnitOfMeasure_Abbreviation(System.String obj, int phase)
        {
            // A non-null abbreviation queues FormatPresentation, which reads Content and the
            // abbreviation again itself when it runs.
            if (obj != null)
            {
                // Update_Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133
                Update_Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133(phase);
            }
        }
        /// <summary>
        /// The same key is used from Content, Abbreviation and the root, which is what makes the
        /// three requests collapse into one call.
        /// </summary>
        private void Update_Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133(int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133"] = this.Invoke_Valdarex_WinUI_Views_ProductsPage_M_FormatPresentation_465448133;
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value item has changed: CanSeeCost.
        /// Description: Update row.CanSeeCost.
        /// Description: Evaluate VisibilityHelpers.BoolToVisibility, phases: 0,
        /// Description: Evaluate CanSeeCost, phases: 0.
        /// </summary>
        private void Update_CanSeeCost(System.Boolean obj, int phase)
        {
            // Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2767943658
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2767943658(phase);
        }
        /// <summary>
        /// CanSeeCost is a plain bool, so Update_CanSeeCost queues this on every pass that reaches
        /// it, with no null test.
        /// </summary>
        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2767943658(int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2767943658"] = this.Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2767943658;
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value item has changed: UnitCost.
        /// Description: Update row.UnitCost.
        /// Description: Evaluate FormatMoney, phases: 0,
        /// Description: Evaluate UnitCost, phases: 0.
        /// </summary>
        private void Update_UnitCost(System.Nullable<decimal> obj, int phase)
        {
            // A row without a UnitCost queues nothing here; the cost text is then only recomputed
            // through the root's own queuing.
            if (obj != null)
            {
                // Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_3208059261
                Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_3208059261(phase);
            }
        }
        /// <summary>
        /// Entry for the cost binding; its name differs from the Price entry, so both FormatMoney
        /// bindings survive in the queue together.
        /// </summary>
        private void Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_3208059261(int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_3208059261"] = this.Invoke_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_3208059261;
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value item has changed: Price.
        /// Description: Update row.Price.
        /// Description: Evaluate FormatMoney, phases: 0,
        /// Description: Evaluate Price, phases: 0.
        /// </summary>
        private void Update_Price(System.Nullable<decimal> obj, int phase)
        {
            // Price with no value queues nothing here, but the root still queues the price
            // binding.
            if (obj != null)
            {
                // Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_2348069821
                Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_2348069821(phase);
            }
        }
        /// <summary>
        /// Keyed separately from the cost entry, so the price text is recomputed independently of
        /// UnitCost.
        /// </summary>
        private void Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_2348069821(int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_2348069821"] = this.Invoke_Valdarex_WinUI_Views_ProductsPage_M_FormatMoney_2348069821;
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value item has changed: Stock.
        /// Description: Update row.Stock.
        /// Description: Evaluate MinStockSubtitleVisibility, phases: 0,
        /// Description: Evaluate Stock, phases: 0,
        /// Description: Evaluate StockDangerChipVisibility, phases: 0,
        /// Description: Evaluate StockWarningChipVisibility, phases: 0,
        /// Description: Evaluate StockNumberBrush, phases: 0,
        /// Description: Evaluate StockNumberText, phases: 0.
        /// </summary>
        private void Update_Stock(System.Nullable<decimal> obj, int phase)
        {
            // One Stock value feeds five functions; when Stock has no value none of them is queued
            // from here, though the root queues all five regardless.
            if (obj != null)
            {
                // Update_Valdarex_WinUI_Views_ProductsPage_M_MinStockSubtitleVisibility_580213292
                Update_Valdarex_WinUI_Views_ProductsPage_M_MinStockSubtitleVisibility_580213292(phase);
                // Update_Valdarex_WinUI_Views_ProductsPage_M_StockDangerChipVisibility_580213292
                Update_Valdarex_WinUI_Views_ProductsPage_M_StockDangerChipVisibility_580213292(phase);
                // Update_Valdarex_WinUI_Views_ProductsPage_M_StockWarningChipVisibility_3379307790
                Update_Valdarex_WinUI_Views_ProductsPage_M_StockWarningChipVisibility_3379307790(phase);
                // Update_Valdarex_WinUI_Views_ProductsPage_M_StockNumberBrush_3379307790
                Update_Valdarex_WinUI_Views_ProductsPage_M_StockNumberBrush_3379307790(phase);
                // Update_Valdarex_WinUI_Views_ProductsPage_M_StockNumberText_580213292
                Update_Valdarex_WinUI_Views_ProductsPage_M_StockNumberText_580213292(phase);
            }
        }
        /// <summary>
        /// Shares the Stock trigger with the chip, brush and number-text entries, and each has its
        /// own key, so all five run in the same drain.
        /// </summary>
        private void Update_Valdarex_WinUI_Views_ProductsPage_M_MinStockSubtitleVisibility_580213292(int phase)
        {
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Views_ProductsPage_M_MinStockSubtitleVisibility_580213292"] = this.Invoke_Valdarex_WinUI_Views_ProductsPage_M_MinStockSubtitleVisibility_580213292;
            }
        }
        /// <summary>
        /// Update_ (ProductsPage_obj35_Bindings)
        /// Description: Value Product.MinStock has changed: Product.MinStock.
        /// Description: Update Product.MinStock.
        /// Description: Evaluate FormatMinStock, phases: 0,
        /// Description: Evaluate MinStock, phases: 0.
        /// </summary>
        private void Update_Product_MinStock(System.Decimal obj, int phase)
        {
            // Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMinStock_3581557220
            Update_Valdarex_WinUI_Views_ProductsPage_M_FormatMinStock_3581557220(phase);
        }

        /// <summary>
        /// Function bindings waiting for CompleteUpdate, keyed by a fixed name per function so each
        /// runs at most once per drain; it starts empty and CompleteUpdate replaces it with a new
        /// empty dictionary every time it drains.
        /// </summary>
        private global::System.Collections.Generic.Dictionary<string, global::Valdarex.WinUI.Views.ProductsPage.ProductsPage_obj35_Bindings.InvokeFunctionDelegate> PendingFunctionBindings = [];
    }
}
