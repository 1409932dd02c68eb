#pragma warning disable 1591

namespace Valdarex.WinUI.Valdarex_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private void StaticInitializer_211_IRelayCommand()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand).TypeHandle);
        }
        private void StaticInitializer_212_ExchangeRatesDrawerView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ExchangeRatesDrawerView).TypeHandle);
        }
        private void StaticInitializer_213_ExpenseDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ExpenseDialogView).TypeHandle);
        }
        private void StaticInitializer_214_ExpensesPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ExpensesPage).TypeHandle);
        }
        private void StaticInitializer_215_ExpensesViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Expenses.ExpensesViewModel).TypeHandle);
        }
        private void StaticInitializer_216_ProgressBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle);
        }
        private void StaticInitializer_218_ProgressBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_219_InventoryValuePage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.InventoryValuePage).TypeHandle);
        }
        private void StaticInitializer_220_InventoryValueViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.InventoryValueViewModel).TypeHandle);
        }
        private void StaticInitializer_221_LocationDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.LocationDialogView).TypeHandle);
        }
        private void StaticInitializer_222_LoginAvatarBrushConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Controls.LoginAvatarBrushConverter).TypeHandle);
        }
        private void StaticInitializer_223_LoginPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.LoginPage).TypeHandle);
        }
        private void StaticInitializer_224_LotDatesDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.LotDatesDialogView).TypeHandle);
        }
        private void StaticInitializer_225_DecimalFormatConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Controls.DecimalFormatConverter).TypeHandle);
        }
        private void StaticInitializer_226_LotMovementHistoryDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.LotMovementHistoryDialogView).TypeHandle);
        }
        private void StaticInitializer_227_NomenclatorListContent()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.NomenclatorListContent).TypeHandle);
        }
        private void StaticInitializer_228_NomencladoresPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.NomencladoresPage).TypeHandle);
        }
        private void StaticInitializer_229_NomencladoresViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Nomenclators.NomencladoresViewModel).TypeHandle);
        }
        private void StaticInitializer_230_OpenShiftDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.OpenShiftDialogView).TypeHandle);
        }
        private void StaticInitializer_231_DateTextConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Controls.DateTextConverter).TypeHandle);
        }
        private void StaticInitializer_232_OrderDetailView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.OrderDetailView).TypeHandle);
        }
        private void StaticInitializer_233_OrderPaymentDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.OrderPaymentDialogView).TypeHandle);
        }
        private void StaticInitializer_234_OrdersPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.OrdersPage).TypeHandle);
        }
        private void StaticInitializer_235_OrdersViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Orders.OrdersViewModel).TypeHandle);
        }
        private void StaticInitializer_236_PackageDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PackageDialogView).TypeHandle);
        }
        private void StaticInitializer_237_PackageExpenseDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PackageExpenseDialogView).TypeHandle);
        }
        private void StaticInitializer_238_PackageItemFormDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PackageItemFormDialogView).TypeHandle);
        }
        private void StaticInitializer_239_CountToVisibilityConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Controls.CountToVisibilityConverter).TypeHandle);
        }
        private void StaticInitializer_240_PurchaseActionBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PurchaseActionBar).TypeHandle);
        }
        private void StaticInitializer_241_PackageItemsEditorView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PackageItemsEditorView).TypeHandle);
        }
        private void StaticInitializer_242_PaymentAccountDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PaymentAccountDialogView).TypeHandle);
        }
        private void StaticInitializer_243_PeriodResultPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PeriodResultPage).TypeHandle);
        }
        private void StaticInitializer_244_PeriodResultViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.PeriodResultViewModel).TypeHandle);
        }
        private void StaticInitializer_245_PhotoCaptureDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PhotoCaptureDialogView).TypeHandle);
        }
        private void StaticInitializer_246_PosOrdersDrawerView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PosOrdersDrawerView).TypeHandle);
        }
        private void StaticInitializer_247_DropDownButton()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.DropDownButton).TypeHandle);
        }
        private void StaticInitializer_248_PosPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PosPage).TypeHandle);
        }
        private void StaticInitializer_249_PosViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.POS.PosViewModel).TypeHandle);
        }
        private void StaticInitializer_250_PrintCostSheetsDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PrintCostSheetsDialogView).TypeHandle);
        }
        private void StaticInitializer_251_ProductControlPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ProductControlPage).TypeHandle);
        }
        private void StaticInitializer_252_ProductControlViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.ProductControlViewModel).TypeHandle);
        }
        private void StaticInitializer_253_ProductPacksSectionView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ProductPacksSectionView).TypeHandle);
        }
        private void StaticInitializer_254_ProductDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ProductDialogView).TypeHandle);
        }
        private void StaticInitializer_255_ProductsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ProductsPage).TypeHandle);
        }
        private void StaticInitializer_256_ProductCatalogViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Products.ProductCatalogViewModel).TypeHandle);
        }
        private void StaticInitializer_257_ProductsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Products.ProductsViewModel).TypeHandle);
        }
        private void StaticInitializer_258_MovementsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Movements.MovementsViewModel).TypeHandle);
        }
        private void StaticInitializer_259_GridLength()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.GridLength).TypeHandle);
        }
        private void StaticInitializer_260_PurchasesPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.PurchasesPage).TypeHandle);
        }
        private void StaticInitializer_261_PurchasesViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Purchases.PurchasesViewModel).TypeHandle);
        }
        private void StaticInitializer_262_ReceiptDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ReceiptDialogView).TypeHandle);
        }
        private void StaticInitializer_263_RecoveryCodeDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.RecoveryCodeDialogView).TypeHandle);
        }
        private void StaticInitializer_264_RegisterFixedExpensesDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.RegisterFixedExpensesDialogView).TypeHandle);
        }
        private void StaticInitializer_265_ReportsHubPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ReportsHubPage).TypeHandle);
        }
        private void StaticInitializer_266_ReportsHubViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.ReportsHubViewModel).TypeHandle);
        }
        private void StaticInitializer_267_ViewportFill()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Controls.ViewportFill).TypeHandle);
        }
        private void StaticInitializer_268_ReportsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ReportsPage).TypeHandle);
        }
        private void StaticInitializer_269_ReportsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.ReportsViewModel).TypeHandle);
        }
        private void StaticInitializer_270_RolesDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.RolesDialogView).TypeHandle);
        }
        private void StaticInitializer_271_SalesByDayPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.SalesByDayPage).TypeHandle);
        }
        private void StaticInitializer_272_SalesByDayViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.SalesByDayViewModel).TypeHandle);
        }
        private void StaticInitializer_273_SalesByHourPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.SalesByHourPage).TypeHandle);
        }
        private void StaticInitializer_274_SalesByHourViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.SalesByHourViewModel).TypeHandle);
        }
        private void StaticInitializer_275_SalesByProductPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.SalesByProductPage).TypeHandle);
        }
        private void StaticInitializer_276_SalesByProductViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.SalesByProductViewModel).TypeHandle);
        }
        private void StaticInitializer_277_SalesTallySheetPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.SalesTallySheetPage).TypeHandle);
        }
        private void StaticInitializer_278_SalesTallySheetViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.SalesTallySheetViewModel).TypeHandle);
        }
        private void StaticInitializer_279_SaveAsOrderDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.SaveAsOrderDialogView).TypeHandle);
        }
        private void StaticInitializer_280_UsersContent()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.UsersContent).TypeHandle);
        }
        private void StaticInitializer_281_UsersViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Users.UsersViewModel).TypeHandle);
        }
        private void StaticInitializer_282_ProgressRing()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }
        private void StaticInitializer_283_ProgressRingTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_284_SettingsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.SettingsPage).TypeHandle);
        }
        private void StaticInitializer_285_SettingsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel).TypeHandle);
        }
        private void StaticInitializer_286_ShiftDetailsDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.ShiftDetailsDialogView).TypeHandle);
        }
        private void StaticInitializer_287_SimpleNameDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.SimpleNameDialogView).TypeHandle);
        }
        private void StaticInitializer_288_NumberBox()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBox).TypeHandle);
        }
        private void StaticInitializer_289_NumberBoxSpinButtonPlacementMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode).TypeHandle);
        }
        private void StaticInitializer_290_INumberFormatter2()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2).TypeHandle);
        }
        private void StaticInitializer_294_NumberBoxValidationMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode).TypeHandle);
        }
        private void StaticInitializer_295_SlowMovingPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.SlowMovingPage).TypeHandle);
        }
        private void StaticInitializer_296_SlowMovingViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.SlowMovingViewModel).TypeHandle);
        }
        private void StaticInitializer_297_StockAdjustDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.StockAdjustDialogView).TypeHandle);
        }
        private void StaticInitializer_298_StockCountPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.StockCountPage).TypeHandle);
        }
        private void StaticInitializer_299_StockCountViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Counts.StockCountViewModel).TypeHandle);
        }
        private void StaticInitializer_300_StockLookupPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.StockLookupPage).TypeHandle);
        }
        private void StaticInitializer_301_StockLookupViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Stock.StockLookupViewModel).TypeHandle);
        }
        private void StaticInitializer_302_StockWriteOffPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.StockWriteOffPage).TypeHandle);
        }
        private void StaticInitializer_303_StockVoucherViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.WriteOffs.StockVoucherViewModel).TypeHandle);
        }
        private void StaticInitializer_304_StockWriteOffViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.WriteOffs.StockWriteOffViewModel).TypeHandle);
        }
        private void StaticInitializer_305_StockProductionViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.WriteOffs.StockProductionViewModel).TypeHandle);
        }
        private void StaticInitializer_306_TransferPaymentsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.TransferPaymentsPage).TypeHandle);
        }
        private void StaticInitializer_307_TransferPaymentsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.TransferPaymentsViewModel).TypeHandle);
        }
        private void StaticInitializer_308_TransfersPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.TransfersPage).TypeHandle);
        }
        private void StaticInitializer_309_TransfersViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Transfers.TransfersViewModel).TypeHandle);
        }
        private void StaticInitializer_310_UnitOfMeasureDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.UnitOfMeasureDialogView).TypeHandle);
        }
        private void StaticInitializer_311_UserDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.UserDialogView).TypeHandle);
        }
        private void StaticInitializer_312_WithdrawCashDialogView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.WithdrawCashDialogView).TypeHandle);
        }
        private void StaticInitializer_313_WriteOffReportPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.WinUI.Views.WriteOffReportPage).TypeHandle);
        }
        private void StaticInitializer_314_WriteOffReportViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Valdarex.Ui.Core.Views.Reports.WriteOffReportViewModel).TypeHandle);
        }
        private void StaticInitializer_315_TreeViewNode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle);
        }
        private void StaticInitializer_316_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle);
        }
        private void MapAdd_0_XamlControlsResources(object instance, object key, object item)
        {
            global::System.Collections.Generic.IDictionary<global::System.Object, global::System.Object> collection = (global::System.Collections.Generic.IDictionary<global::System.Object, global::System.Object>)instance;
            global::System.Object key2 = key;
            global::System.Object item2 = item;
            collection.Add(key2,item2);
        }
        private void VectorAdd_46_ObservableCollection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection<global::Valdarex.WinUI.Controls.PagerEntry> collection = (global::System.Collections.Generic.ICollection<global::Valdarex.WinUI.Controls.PagerEntry>)instance;
            global::Valdarex.WinUI.Controls.PagerEntry item2 = (global::Valdarex.WinUI.Controls.PagerEntry)item;
            collection.Add(item2);
        }
        private void VectorAdd_47_Collection(object instance, object item)
        {
            global::System.Collections.Generic.ICollection<global::Valdarex.WinUI.Controls.PagerEntry> collection = (global::System.Collections.Generic.ICollection<global::Valdarex.WinUI.Controls.PagerEntry>)instance;
            global::Valdarex.WinUI.Controls.PagerEntry item2 = (global::Valdarex.WinUI.Controls.PagerEntry)item;
            collection.Add(item2);
        }
        private void VectorAdd_148_IList(object instance, object item)
        {
            global::System.Collections.Generic.ICollection<global::System.Object> collection = (global::System.Collections.Generic.ICollection<global::System.Object>)instance;
            global::System.Object item2 = item;
            collection.Add(item2);
        }
        private void VectorAdd_316_IList(object instance, object item)
        {
            global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode> collection = (global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance;
            global::Microsoft.UI.Xaml.Controls.TreeViewNode item2 = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)item;
            collection.Add(item2);
        }
    }
}
