#pragma warning disable CS0105
#pragma warning disable CA1416
#pragma warning disable CS0108
#nullable enable

namespace Valdarex.WinUI.Views
{
    /// <summary>
    /// Settings.
    /// </summary>
    public sealed partial class SettingsPage : global::Valdarex.WinUI.Controls.ViewModelPage, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class SettingsPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsPage_Bindings
        {
            // Update methods for each path node used in binding steps.
            private void Update_ViewModel(global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_IsAuditoriaTab(obj.IsAuditoriaTab, phase);
                        Update_ViewModel_IsUsuariosTab(obj.IsUsuariosTab, phase);
                        Update_ViewModel_IsPosTab(obj.IsPosTab, phase);
                        Update_ViewModel_IsComprasTab(obj.IsComprasTab, phase);
                        Update_ViewModel_IsFichasTab(obj.IsFichasTab, phase);
                        Update_ViewModel_IsGeneralTab(obj.IsGeneralTab, phase);
                        Update_ViewModel_IsDispositivosTab(obj.IsDispositivosTab, phase);
                        Update_ViewModel_ShowTicketPrinterCard(obj.ShowTicketPrinterCard, phase);
                        Update_ViewModel_IsEquiposTab(obj.IsEquiposTab, phase);
                        Update_ViewModel_IsRespaldoTab(obj.IsRespaldoTab, phase);
                        Update_ViewModel_IsActualizacionesTab(obj.IsActualizacionesTab, phase);
                        Update_ViewModel_IsLicenciaTab(obj.IsLicenciaTab, phase);
                        Update_ViewModel_Updates(obj.Updates, phase);
                        Update_ViewModel_BackupsLocation(obj.BackupsLocation, phase);
                        Update_ViewModel_BackupStatus(obj.BackupStatus, phase);
                        Update_ViewModel_Backups(obj.Backups, phase);
                        Update_ViewModel_ExportDiagnosticsCommand(obj.ExportDiagnosticsCommand, phase);
                        Update_ViewModel_DiagnosticsStatus(obj.DiagnosticsStatus, phase);
                        Update_ViewModel_RestoreFromFileCommand(obj.RestoreFromFileCommand, phase);
                        Update_ViewModel_CreateBackupCommand(obj.CreateBackupCommand, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_TicketPrinters(obj.TicketPrinters, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_TestTicketPrinterCommand(obj.TestTicketPrinterCommand, phase);
                        Update_ViewModel_HasTicketPrinter(obj.HasTicketPrinter, phase);
                        Update_ViewModel_TicketPrinterStatus(obj.TicketPrinterStatus, phase);
                        Update_ViewModel_AuthModeLabel(obj.AuthModeLabel, phase);
                        Update_ViewModel_LastSyncDisplay(obj.LastSyncDisplay, phase);
                        Update_ViewModel_DeviceId(obj.DeviceId, phase);
                        Update_ViewModel_CopyDeviceIdCommand(obj.CopyDeviceIdCommand, phase);
                        Update_ViewModel_CurrentPassword(obj.CurrentPassword, phase);
                        Update_ViewModel_NewPassword(obj.NewPassword, phase);
                        Update_ViewModel_ConfirmPassword(obj.ConfirmPassword, phase);
                        Update_ViewModel_PasswordErrorMessage(obj.PasswordErrorMessage, phase);
                        Update_ViewModel_ChangePasswordCommand(obj.ChangePasswordCommand, phase);
                        Update_ViewModel_PasswordStatusMessage(obj.PasswordStatusMessage, phase);
                        Update_ViewModel_IsConnected(obj.IsConnected, phase);
                        Update_ViewModel_AppVersionText(obj.AppVersionText, phase);
                        Update_ViewModel_ServerProtocolText(obj.ServerProtocolText, phase);
                        Update_ViewModel_HasServerProtocol(obj.HasServerProtocol, phase);
                        Update_ViewModel_ProtocolDiffers(obj.ProtocolDiffers, phase);
                        Update_ViewModel_HasProtocolNotice(obj.HasProtocolNotice, phase);
                        Update_ViewModel_LicenseDisplay(obj.LicenseDisplay, phase);
                        Update_ViewModel_IsLocalMode(obj.IsLocalMode, phase);
                        Update_ViewModel_NeedsReauthorization(obj.NeedsReauthorization, phase);
                        Update_ViewModel_ConnectionResult(obj.ConnectionResult, phase);
                        Update_ViewModel_ReauthCode(obj.ReauthCode, phase);
                        Update_ViewModel_ReauthEmail(obj.ReauthEmail, phase);
                        Update_ViewModel_ReauthPassword(obj.ReauthPassword, phase);
                        Update_ViewModel_ReauthorizeDeviceCommand(obj.ReauthorizeDeviceCommand, phase);
                        Update_ViewModel_ConnectUrl(obj.ConnectUrl, phase);
                        Update_ViewModel_ConnectToServerCommand(obj.ConnectToServerCommand, phase);
                        Update_ViewModel_ConnectBlockedReason(obj.ConnectBlockedReason, phase);
                        Update_ViewModel_HasConnectBlockedReason(obj.HasConnectBlockedReason, phase);
                        Update_ViewModel_ConnectedServer(obj.ConnectedServer, phase);
                        Update_ViewModel_ForceSyncCommand(obj.ForceSyncCommand, phase);
                        Update_ViewModel_VerifyWithServerCommand(obj.VerifyWithServerCommand, phase);
                        Update_ViewModel_IsVerifying(obj.IsVerifying, phase);
                        Update_ViewModel_VerifyResult(obj.VerifyResult, phase);
                        Update_ViewModel_HasVerifyResult(obj.HasVerifyResult, phase);
                        Update_ViewModel_VerifyDetails(obj.VerifyDetails, phase);
                        Update_ViewModel_HasVerifyDetails(obj.HasVerifyDetails, phase);
                        Update_ViewModel_NewServerUrl(obj.NewServerUrl, phase);
                        Update_ViewModel_ChangeServerAddressCommand(obj.ChangeServerAddressCommand, phase);
                        Update_ViewModel_DisconnectCommand(obj.DisconnectCommand, phase);
                        Update_ViewModel_OrganizationCode(obj.OrganizationCode, phase);
                        Update_ViewModel_CopyOrganizationCodeCommand(obj.CopyOrganizationCodeCommand, phase);
                        Update_ViewModel_ProtocolNotice(obj.ProtocolNotice, phase);
                        Update_ViewModel_SearchUpdateCommand(obj.SearchUpdateCommand, phase);
                        Update_ViewModel_CanSearchUpdate(obj.CanSearchUpdate, phase);
                        Update_ViewModel_IsSyncing(obj.IsSyncing, phase);
                        Update_ViewModel_SyncStatusText(obj.SyncStatusText, phase);
                        Update_ViewModel_LastSyncText(obj.LastSyncText, phase);
                        Update_ViewModel_BusinessName(obj.BusinessName, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_HasInstanceName(obj.HasInstanceName, phase);
                        Update_ViewModel_Languages(obj.Languages, phase);
                        Update_ViewModel_DecimalSeparatorOptions(obj.DecimalSeparatorOptions, phase);
                        Update_ViewModel_Themes(obj.Themes, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_SaveCommand(obj.SaveCommand, phase);
                        Update_ViewModel_StatusMessage(obj.StatusMessage, phase);
                        Update_ViewModel_BaseCurrencyDisplay(obj.BaseCurrencyDisplay, phase);
                        Update_ViewModel_BusinessIconError(obj.BusinessIconError, phase);
                        Update_ViewModel_ChangeBusinessIconCommand(obj.ChangeBusinessIconCommand, phase);
                        Update_ViewModel_HasCustomBusinessIcon(obj.HasCustomBusinessIcon, phase);
                        Update_ViewModel_ResetBusinessIconCommand(obj.ResetBusinessIconCommand, phase);
                        Update_ViewModel_BusinessIconPreview(obj.BusinessIconPreview, phase);
                        Update_ViewModel_InstanceName(obj.InstanceName, phase);
                        Update_ViewModel_InstanceNameError(obj.InstanceNameError, phase);
                        Update_ViewModel_HasInstanceNameError(obj.HasInstanceNameError, phase);
                        Update_ViewModel_HasSettingsManage(obj.HasSettingsManage, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetActivityOptions(obj.CostSheetActivityOptions, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_CostSheetVacationPercentInput(obj.CostSheetVacationPercentInput, phase);
                        Update_ViewModel_CostSheetProductionOverheadPercentInput(obj.CostSheetProductionOverheadPercentInput, phase);
                        Update_ViewModel_CostSheetOverheadSalarySharePercentInput(obj.CostSheetOverheadSalarySharePercentInput, phase);
                        Update_ViewModel_CostSheetAdminOverheadPercentInput(obj.CostSheetAdminOverheadPercentInput, phase);
                        Update_ViewModel_CostSheetDistributionOverheadPercentInput(obj.CostSheetDistributionOverheadPercentInput, phase);
                        Update_ViewModel_CostSheetPayrollTaxPercentInput(obj.CostSheetPayrollTaxPercentInput, phase);
                        Update_ViewModel_CostSheetSalesTaxPercentInput(obj.CostSheetSalesTaxPercentInput, phase);
                        Update_ViewModel_CostSheetMaxProfitPercentInput(obj.CostSheetMaxProfitPercentInput, phase);
                        Update_ViewModel_CostSheetMonthlyVolumeInput(obj.CostSheetMonthlyVolumeInput, phase);
                        Update_ViewModel_CostSheetVolumeIsPerDay(obj.CostSheetVolumeIsPerDay, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetComponentUpdateOptions(obj.CostSheetComponentUpdateOptions, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_CostSheetError(obj.CostSheetError, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetSigners(obj.CostSheetSigners, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_CostSheetPriceRoundingStepInput(obj.CostSheetPriceRoundingStepInput, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetPriceRoundingOptions(obj.CostSheetPriceRoundingOptions, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_CostSheetMaxOverheadProductionInput(obj.CostSheetMaxOverheadProductionInput, phase);
                        Update_ViewModel_CostSheetMaxOverheadServicesInput(obj.CostSheetMaxOverheadServicesInput, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_CostMarginFormulaOptions(obj.CostMarginFormulaOptions, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_DefaultMarginInput(obj.DefaultMarginInput, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_PriceRoundingOptions(obj.PriceRoundingOptions, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_BillDenominationsInput(obj.BillDenominationsInput, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_PurchaseDestinationOptions(obj.PurchaseDestinationOptions, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_PosName(obj.PosName, phase);
                        Update_ViewModel_PinnedLimitInput(obj.PinnedLimitInput, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_OutOfStockOptions(obj.OutOfStockOptions, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_PosFreeLinesEnabled(obj.PosFreeLinesEnabled, phase);
                        Update_ViewModel_PosEditLinesEnabled(obj.PosEditLinesEnabled, phase);
                        Update_ViewModel_PosUseCustomersEnabled(obj.PosUseCustomersEnabled, phase);
                    }
                    if ((phase & (NOT_PHASED | (uint)(1 << 0))) != 0)
                    {
                        Update_ViewModel_CanUseOrdersSwitch(obj.CanUseOrdersSwitch, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_PosUseOrdersEnabled(obj.PosUseOrdersEnabled, phase);
                        Update_ViewModel_CanChangeUseOrders(obj.CanChangeUseOrders, phase);
                        Update_ViewModel_SetTabCommand(obj.SetTabCommand, phase);
                        Update_ViewModel_HasPurchaseSettings(obj.HasPurchaseSettings, phase);
                        Update_ViewModel_CanViewAuditLog(obj.CanViewAuditLog, phase);
                        Update_ViewModel_CanManageDevices(obj.CanManageDevices, phase);
                        Update_ViewModel_CanLicense(obj.CanLicense, phase);
                        Update_ViewModel_CanUpdate(obj.CanUpdate, phase);
                    }
                }
            }
            private void Update_ViewModel_IsAuditoriaTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsAuditoriaTab_Cast_IsAuditoriaTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                Update_M_VisibleUnlessOwnScroll_971279533(phase);
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj157, obj);
                }
            }
            private void Update_ViewModel_IsUsuariosTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsUsuariosTab_Cast_IsUsuariosTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                Update_M_VisibleUnlessOwnScroll_971279533(phase);
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj156, obj);
                }
            }
            private void Update_M_VisibleUnlessOwnScroll_971279533(int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    (((SettingsPage_obj1_Bindings)this).PendingFunctionBindings["M_VisibleUnlessOwnScroll_971279533"]) = Invoke_M_VisibleUnlessOwnScroll_971279533;
                }
            }
            private void Update_ViewModel_IsUsuariosTab_Cast_IsUsuariosTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj4, obj);
                }
            }
            private void Update_ViewModel_IsAuditoriaTab_Cast_IsAuditoriaTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj5, obj);
                }
            }
            private void Update_ViewModel_IsPosTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsPosTab_Cast_IsPosTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj152, obj);
                }
            }
            private void Update_ViewModel_IsPosTab_Cast_IsPosTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj8, obj);
                }
            }
            private void Update_ViewModel_IsComprasTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsComprasTab_Cast_IsComprasTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj153, obj);
                }
            }
            private void Update_ViewModel_IsComprasTab_Cast_IsComprasTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj9, obj);
                }
            }
            private void Update_ViewModel_IsFichasTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsFichasTab_Cast_IsFichasTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj154, obj);
                }
            }
            private void Update_ViewModel_IsFichasTab_Cast_IsFichasTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj10, obj);
                }
            }
            private void Update_ViewModel_IsGeneralTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsGeneralTab_Cast_IsGeneralTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj151, obj);
                }
            }
            private void Update_ViewModel_IsGeneralTab_Cast_IsGeneralTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj11, obj);
                }
            }
            private void Update_ViewModel_IsDispositivosTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsDispositivosTab_Cast_IsDispositivosTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj155, obj);
                }
            }
            private void Update_ViewModel_IsDispositivosTab_Cast_IsDispositivosTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj12, obj);
                }
            }
            private void Update_ViewModel_ShowTicketPrinterCard(global::System.Boolean obj, int phase)
            {
                this.Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1143903762(phase);
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1143903762(int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    (((SettingsPage_obj1_Bindings)this).PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1143903762"]) = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1143903762;
                }
            }
            private void Update_ViewModel_IsEquiposTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsEquiposTab_Cast_IsEquiposTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj158, obj);
                }
            }
            private void Update_ViewModel_IsEquiposTab_Cast_IsEquiposTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj14, obj);
                }
            }
            private void Update_ViewModel_IsRespaldoTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsRespaldoTab_Cast_IsRespaldoTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj160, obj);
                }
            }
            private void Update_ViewModel_IsRespaldoTab_Cast_IsRespaldoTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj15, obj);
                }
            }
            private void Update_ViewModel_IsActualizacionesTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsActualizacionesTab_Cast_IsActualizacionesTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj161, obj);
                }
            }
            private void Update_ViewModel_IsActualizacionesTab_Cast_IsActualizacionesTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj16, obj);
                }
            }
            private void Update_ViewModel_IsLicenciaTab(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_IsLicenciaTab_Cast_IsLicenciaTab_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj159, obj);
                }
            }
            private void Update_ViewModel_IsLicenciaTab_Cast_IsLicenciaTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj17, obj);
                }
            }
            private void Update_ViewModel_Updates(global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Updates(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                    {
                        Update_ViewModel_Updates_VersionText(obj.VersionText, phase);
                        Update_ViewModel_Updates_Source(obj.Source, phase);
                        Update_ViewModel_Updates_Status(obj.Status, phase);
                        Update_ViewModel_Updates_HasUpdate(obj.HasUpdate, phase);
                        Update_ViewModel_Updates_InstallLabel(obj.InstallLabel, phase);
                        Update_ViewModel_Updates_InstallCommand(obj.InstallCommand, phase);
                        Update_ViewModel_Updates_Progress(obj.Progress, phase);
                        Update_ViewModel_Updates_IsBusy(obj.IsBusy, phase);
                        Update_ViewModel_Updates_BrowseCommand(obj.BrowseCommand, phase);
                        Update_ViewModel_Updates_CheckCommand(obj.CheckCommand, phase);
                    }
                }
            }
            private void Update_ViewModel_Updates_VersionText(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj19, obj, null);
                }
            }
            private void Update_ViewModel_Updates_Source(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(this.obj20, obj, null);
                }
            }
            private void Update_ViewModel_Updates_Status(global::System.String obj, int phase)
            {
                if (obj != null)
                {
                    this.Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576(phase);
                }
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj21, obj, null);
                }
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576(int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    (((SettingsPage_obj1_Bindings)this).PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576"]) = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576;
                }
            }
            private void Update_ViewModel_Updates_HasUpdate(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_Updates_HasUpdate_Cast_HasUpdate_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
            }
            private void Update_ViewModel_Updates_HasUpdate_Cast_HasUpdate_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj22, obj);
                }
            }
            private void Update_ViewModel_Updates_InstallLabel(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj23, obj, null);
                }
            }
            private void Update_ViewModel_Updates_InstallCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Updates_InstallCommand(obj);
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj23, obj, null);
                }
            }
            private void Update_ViewModel_Updates_Progress(global::System.Int32 obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_RangeBase_Value(this.obj24, obj);
                }
            }
            private void Update_ViewModel_Updates_IsBusy(global::System.Boolean obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    Update_ViewModel_Updates_IsBusy_Cast_IsBusy_To_Visibility((obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
            }
            private void Update_ViewModel_Updates_IsBusy_Cast_IsBusy_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj24, obj);
                }
            }
            private void Update_ViewModel_Updates_BrowseCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Updates_BrowseCommand(obj);
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj25, obj, null);
                }
            }
            private void Update_ViewModel_Updates_CheckCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Updates_CheckCommand(obj);
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj26, obj, null);
                }
            }
            private void Update_ViewModel_BackupsLocation(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CONTEXT_CHANGED | (uint)(1 << 0))) != 0) // Updating on dataContext changed only
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj27, obj, null);
                }
            }
        }
    }
}
#pragma warning restore CA1416
#pragma warning restore CS0108
#pragma warning restore CS0105
