#pragma warning disable CS0108

#pragma warning disable CS0114

#pragma warning disable CS8669

#pragma warning disable CS1591

namespace Valdarex.WinUI.Views
{
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IUIElementOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.Valdarex_WinUIVtableClasses.Valdarex_WinUI_Views_CustomersPageWinRTTypeDetails))]
    public sealed partial class SettingsPage : global::Valdarex.WinUI.Views.ViewModelPage, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.Valdarex_WinUIVtableClasses.Valdarex_WinUI_Controls_ConversionRateInput_ConversionRateInput_obj1_BindingsWinRTTypeDetails))]
        private partial class SettingsPage_obj1_Bindings :
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ISettingsPage_Bindings
        {
            // Update methods for each path node used in binding steps.
            private void Update_ViewModel_IsGeneralTab(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_IsGeneralTab_Cast_IsGeneralTab_To_Visibility((obj) ? (global::Microsoft.UI.Xaml.Visibility.Visible) : (global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj139, obj);
                }
            }
            private void Update_ViewModel_IsGeneralTab_Cast_IsGeneralTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj11, obj);
                }
            }
            private void Update_ViewModel_IsDispositivosTab(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_IsDispositivosTab_Cast_IsDispositivosTab_To_Visibility((obj) ? (global::Microsoft.UI.Xaml.Visibility.Visible) : (global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj143, obj);
                }
            }
            private void Update_ViewModel_IsDispositivosTab_Cast_IsDispositivosTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj12, obj);
                }
            }
            private void Update_ViewModel_IsEquiposTab(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_IsEquiposTab_Cast_IsEquiposTab_To_Visibility((obj) ? (global::Microsoft.UI.Xaml.Visibility.Visible) : (global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj146, obj);
                }
            }
            private void Update_ViewModel_IsEquiposTab_Cast_IsEquiposTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj13, obj);
                }
            }
            private void Update_ViewModel_IsRespaldoTab(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_IsRespaldoTab_Cast_IsRespaldoTab_To_Visibility((obj) ? (global::Microsoft.UI.Xaml.Visibility.Visible) : (global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj148, obj);
                }
            }
            private void Update_ViewModel_IsRespaldoTab_Cast_IsRespaldoTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj14, obj);
                }
            }
            private void Update_ViewModel_IsActualizacionesTab(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_IsActualizacionesTab_Cast_IsActualizacionesTab_To_Visibility((obj) ? (global::Microsoft.UI.Xaml.Visibility.Visible) : (global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj149, obj);
                }
            }
            private void Update_ViewModel_IsActualizacionesTab_Cast_IsActualizacionesTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj15, obj);
                }
            }
            private void Update_ViewModel_IsLicenciaTab(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_IsLicenciaTab_Cast_IsLicenciaTab_To_Visibility((obj) ? (global::Microsoft.UI.Xaml.Visibility.Visible) : (global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(this.obj147, obj);
                }
            }
            private void Update_ViewModel_IsLicenciaTab_Cast_IsLicenciaTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj16, obj);
                }
            }
            private void Update_ViewModel_Updates(global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Updates(obj);
                if (obj is not null && (phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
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
            private void Update_ViewModel_Updates_VersionText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj18, obj, null);
                }
            }
            private void Update_ViewModel_Updates_Source(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(this.obj19, obj, null);
                }
            }
            private void Update_ViewModel_Updates_Status(global::System.String obj, int phase)
            {
                if (obj is not null)
                {
                    Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576(phase);
                }
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj20, obj, null);
                }
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576;
                }
            }
            private void Update_ViewModel_Updates_HasUpdate(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_Updates_HasUpdate_Cast_HasUpdate_To_Visibility((obj) ? (global::Microsoft.UI.Xaml.Visibility.Visible) : (global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
            }
            private void Update_ViewModel_Updates_HasUpdate_Cast_HasUpdate_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj21, obj);
                }
            }
            private void Update_ViewModel_Updates_InstallLabel(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj22, obj, null);
                }
            }
            private void Update_ViewModel_Updates_InstallCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Updates_InstallCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj22, obj, null);
                }
            }
            private void Update_ViewModel_Updates_Progress(global::System.Int32 obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_RangeBase_Value(this.obj23, obj);
                }
            }
            private void Update_ViewModel_Updates_IsBusy(global::System.Boolean obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_Updates_IsBusy_Cast_IsBusy_To_Visibility((obj) ? (global::Microsoft.UI.Xaml.Visibility.Visible) : (global::Microsoft.UI.Xaml.Visibility.Collapsed), phase);
                }
            }
            private void Update_ViewModel_Updates_IsBusy_Cast_IsBusy_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj23, obj);
                }
            }
            private void Update_ViewModel_Updates_BrowseCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Updates_BrowseCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj24, obj, null);
                }
            }
            private void Update_ViewModel_Updates_CheckCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Updates_CheckCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj25, obj, null);
                }
            }
            private void Update_ViewModel_BackupsLocation(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj26, obj, null);
                }
            }
            private void Update_ViewModel_BackupStatus(global::System.String obj, int phase)
            {
                if (obj is not null)
                {
                    Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059(phase);
                }
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj27, obj, null);
                }
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059;
                }
            }
            private void Update_ViewModel_Backups(global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Backups(obj);
                if (obj is not null && (phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    Update_ViewModel_Backups_Count(obj.Count, phase);
                }
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj29, obj, null);
                }
            }
            private void Update_ViewModel_Backups_Count(global::System.Int32 obj, int phase)
            {
                Update_M_IsEmpty_4086380296(phase);
            }
            private void Update_M_IsEmpty_4086380296(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["M_IsEmpty_4086380296"] = Invoke_M_IsEmpty_4086380296;
                }
            }
            private void Update_ViewModel_ExportDiagnosticsCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_ExportDiagnosticsCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj30, obj, null);
                }
            }
            private void Update_ViewModel_DiagnosticsStatus(global::System.String obj, int phase)
            {
                if (obj is not null)
                {
                    Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789(phase);
                }
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj31, obj, null);
                }
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789;
                }
            }
            private void Update_ViewModel_CreateBackupCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_CreateBackupCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj38, obj, null);
                }
            }
            private void Update_ViewModel_RestoreFromFileCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_RestoreFromFileCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj39, obj, null);
                }
            }
            private void Update_ViewModel_AuthModeLabel(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(this.obj45, obj, null);
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(this.obj57, obj, null);
                }
            }
            private void Update_ViewModel_LastSyncDisplay(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(this.obj46, obj, null);
                }
            }
            private void Update_ViewModel_DeviceId(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(this.obj47, obj, null);
                }
            }
            private void Update_ViewModel_CopyDeviceIdCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj48, obj, null);
                }
            }
            private void Update_ViewModel_CurrentPassword(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormPasswordBox_Password(this.obj49, obj, null);
                }
            }
            private void Update_ViewModel_NewPassword(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormPasswordBox_Password(this.obj50, obj, null);
                }
            }
            private void Update_ViewModel_ConfirmPassword(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormPasswordBox_Password(this.obj51, obj, null);
                }
            }
            private void Update_ViewModel_PasswordErrorMessage(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormErrorBanner_ErrorMessage(this.obj52, obj, null);
                }
            }
            private void Update_ViewModel_ChangePasswordCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_ChangePasswordCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj53, obj, null);
                }
            }
            private void Update_ViewModel_PasswordStatusMessage(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj54, obj, null);
                }
            }
            private void Update_ViewModel_IsConnected(global::System.Boolean obj, int phase)
            {
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780(phase);
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780;
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780;
                }
            }
            private void Update_Valdarex_WinUI_Views_SettingsPage_ProtocolVersion(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(this.obj56, obj, null);
                }
            }
            private void Update_ViewModel_LicenseDisplay(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(this.obj58, obj, null);
                }
            }
            private void Update_ViewModel_IsLocalMode(global::System.Boolean obj, int phase)
            {
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365(phase);
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365;
                }
            }
            private void Update_ViewModel_NeedsReauthorization(global::System.Boolean obj, int phase)
            {
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288(phase);
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288;
                }
            }
            private void Update_ViewModel_ConnectionResult(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj62, obj, null);
                }
            }
            private void Update_ViewModel_ReauthCode(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(this.obj63, obj, null);
                }
            }
            private void Update_ViewModel_ReauthEmail(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(this.obj64, obj, null);
                }
            }
            private void Update_ViewModel_ReauthPassword(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormPasswordBox_Password(this.obj65, obj, null);
                }
            }
            private void Update_ViewModel_ReauthorizeDeviceCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_ReauthorizeDeviceCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj66, obj, null);
                }
            }
            private void Update_ViewModel_ConnectUrl(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(this.obj67, obj, null);
                }
            }
            private void Update_ViewModel_ConnectToServerCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_ConnectToServerCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj68, obj, null);
                }
            }
            private void Update_ViewModel_ConnectBlockedReason(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj69, obj, null);
                }
            }
            private void Update_ViewModel_HasConnectBlockedReason(global::System.Boolean obj, int phase)
            {
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937(phase);
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937;
                }
            }
            private void Update_ViewModel_ConnectedServer(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(this.obj70, obj, null);
                }
            }
            private void Update_ViewModel_ForceSyncCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_ForceSyncCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj71, obj, null);
                }
            }
            private void Update_ViewModel_VerifyWithServerCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_VerifyWithServerCommand(obj);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj72, obj, null);
                }
            }
            private void Update_ViewModel_IsVerifying(global::System.Boolean obj, int phase)
            {
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004(phase);
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(this.obj73, obj);
                }
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004;
                }
            }
            private void Update_ViewModel_VerifyResult(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj74, obj, null);
                }
            }
            private void Update_ViewModel_HasVerifyResult(global::System.Boolean obj, int phase)
            {
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777(phase);
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777;
                }
            }
            private void Update_ViewModel_VerifyDetails(global::System.Collections.Generic.IReadOnlyList<global::System.String> obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj75, obj, null);
                }
            }
            private void Update_ViewModel_HasVerifyDetails(global::System.Boolean obj, int phase)
            {
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648(phase);
            }
            private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648(int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    this.PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648"] = Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648;
                }
            }
            private void Update_ViewModel_DisconnectCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj76, obj, null);
                }
            }
            private void Update_ViewModel_OrganizationCode(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(this.obj79, obj, null);
                }
            }
            private void Update_ViewModel_CopyOrganizationCodeCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
            {
                if ((phase & ((1 << 0) | (1 << 30) | (1 << 31))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj80, obj, null);
                }
            }
        }
    }
}
