/*
 * Pushes SettingsViewModel state into the settings page's elements. Update_ starts at the page and
 * reads its ViewModel; Update_ViewModel hands each property to its own Update_ method. That method
 * either writes an element directly through XamlBindingSetters or registers an Invoke_ method in
 * PendingFunctionBindings. Values that pass through a helper (StringToVisibility,
 * BoolToVisibility, AsImageSource, IsEmpty, VisibleUnless) are computed by those Invoke_ methods,
 * which read the current value back through a TryGet_ accessor. CompleteUpdate runs the pending
 * set once, after every property has been pushed. Every step is gated on the integer phase mask,
 * so the bits a caller sets decide which groups of bindings refresh.
 */
namespace Valdarex.WinUI.Views
{
    using System;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Data;
    using Microsoft.UI.Xaml.Markup;
    using Valdarex.Ui.Core.Views.Settings;

    public sealed partial class SettingsPage : global::Valdarex.WinUI.Controls.ViewModelPage, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class SettingsPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsPage_Bindings
        {
            /// <summary>
            /// Shows or hides obj20 from the status string under the view model's Updates. If
            /// TryGet_ViewModel_Updates_Status returns false, the method returns early and obj20
            /// keeps the Visibility it already had. The `?? default(string)` turns null into null,
            /// so StringToVisibility alone decides how a null or empty status maps.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576(int phase)
            {
                string value;
                if(!TryGet_ViewModel_Updates_Status(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.StringToVisibility(value ?? default(global::System.String));
                // Writes only when phase has bit 31, 30 or 0 set. For phase = 1 << 30 the AND is
                // non-zero and obj20 is written; for phase = 1 << 5 it is zero, and the computed
                // Visibility is thrown away.
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj20, __bindingResult0);
                }
            }

            /// <summary>
            /// Same pattern as the Updates status, with BackupStatus driving obj27. A failed TryGet
            /// leaves obj27 as it was rather than hiding it.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059(int phase)
            {
                string value;
                if(!TryGet_ViewModel_BackupStatus(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.StringToVisibility(value ?? default(global::System.String));
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj27, __bindingResult0);
                }
            }

            /// <summary>
            /// Turns the Backups count into obj28's Visibility through IsEmpty, so obj28 follows
            /// the number of backups and not the collection object itself. When the count can't be
            /// read, obj28 is left unchanged.
            /// </summary>
            private void Invoke_M_IsEmpty_4086380296(int phase)
            {
                int value;
                if(!TryGet_ViewModel_Backups_Count(out value))
                {
                    return;
                }
                // IsEmpty is called on dataRoot rather than on VisibilityHelpers, and the count is
                // passed as a plain Int32, so a count of 0 is a real input here, not a missing
                // one.
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = dataRoot.IsEmpty((global::System.Int32)value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj28, __bindingResult0);
                }
            }

            /// <summary>
            /// DiagnosticsStatus drives obj31 with the same string-to-Visibility rule as the backup
            /// and update status texts.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789(int phase)
            {
                string value;
                if(!TryGet_ViewModel_DiagnosticsStatus(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.StringToVisibility(value ?? default(global::System.String));
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj31, __bindingResult0);
                }
            }

            /// <summary>
            /// IsConnected drives two elements. The Visibility is computed once and written to both
            /// obj55 and obj59, so the two always show or hide together.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_IsConnected(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj55, __bindingResult0);
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj59, __bindingResult0);
                }
            }

            /// <summary>
            /// IsLocalMode drives obj60 through BoolToVisibility. It returns early without touching
            /// obj60 when the flag can't be read.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_IsLocalMode(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj60, __bindingResult0);
                }
            }

            /// <summary>
            /// NeedsReauthorization drives obj61. Its own Update_ method in Update_ViewModel
            /// registers this method, and it runs later from CompleteUpdate.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_NeedsReauthorization(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj61, __bindingResult0);
                }
            }

            /// <summary>
            /// HasConnectBlockedReason drives obj69. ConnectBlockedReason's text is pushed
            /// separately in Update_ViewModel, so the flag and the text update independently.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_HasConnectBlockedReason(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj69, __bindingResult0);
                }
            }

            /// <summary>
            /// IsVerifying drives obj73 through BoolToVisibility, with the three-bit phase gate
            /// used by most writes here.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_IsVerifying(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj73, __bindingResult0);
                }
            }

            /// <summary>
            /// HasVerifyResult drives obj74. VerifyResult's text is a separate property, pushed on
            /// its own in Update_ViewModel.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_HasVerifyResult(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj74, __bindingResult0);
                }
            }

            /// <summary>
            /// HasVerifyDetails drives obj75, following the same early-return rule when the flag
            /// can't be read.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_HasVerifyDetails(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj75, __bindingResult0);
                }
            }

            /// <summary>
            /// IsSyncing drives obj81 through dataRoot's VisibleUnless rather than
            /// BoolToVisibility. Whatever inversion VisibleUnless applies is decided there, not
            /// here.
            /// </summary>
            private void Invoke_M_VisibleUnless_1096407126(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_IsSyncing(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = dataRoot.VisibleUnless((global::System.Boolean)value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj81, __bindingResult0);
                }
            }

            /// <summary>
            /// HasInstanceName drives obj88. This is one of the few Invoke_ methods whose write is
            /// gated on bits 31 and 0 only.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2671607201(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_HasInstanceName(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                // Bit 30 is left out of this mask. For phase = 1 << 30 the Visibility is computed
                // but obj88 is not written. This matches the two-bit gate around HasInstanceName
                // in Update_ViewModel, which would not have re-read the flag for that phase
                // anyway.
                if((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj88, __bindingResult0);
                }
            }

            /// <summary>
            /// HasCustomBusinessIcon drives obj99 through VisibleUnless, the same helper used for
            /// IsSyncing.
            /// </summary>
            private void Invoke_M_VisibleUnless_25875493(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_HasCustomBusinessIcon(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = dataRoot.VisibleUnless((global::System.Boolean)value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj99, __bindingResult0);
                }
            }

            /// <summary>
            /// Converts BusinessIconPreview, typed only as object, into an ImageSource with
            /// AsImageSource and sets it as obj100's Source. What a null or unexpected preview
            /// becomes is decided inside AsImageSource.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_AsImageSource_2817912442(int phase)
            {
                object value;
                if(!TryGet_ViewModel_BusinessIconPreview(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Media.ImageSource __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.AsImageSource((global::System.Object)value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(obj100, __bindingResult0, null);
                }
            }

            /// <summary>
            /// HasInstanceNameError drives obj102. InstanceNameError's text is pushed on its own in
            /// Update_ViewModel.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_781746709(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_HasInstanceNameError(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj102, __bindingResult0);
                }
            }

            /// <summary>
            /// HasSettingsManage drives three elements. One BoolToVisibility result is shared by
            /// obj103, obj104 and obj142, so all three switch together.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1138655371(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_HasSettingsManage(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj103, __bindingResult0);
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj104, __bindingResult0);
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj142, __bindingResult0);
                }
            }

            /// <summary>
            /// CanUseOrdersSwitch drives obj136. It is read in Update_ViewModel only under the
            /// two-bit gate, and the write here uses the same two-bit gate.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1999380157(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_CanUseOrdersSwitch(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                // Skips the write when phase has only bit 30 set, for example 1 << 30. obj136 then
                // keeps its previous Visibility.
                if((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj136, __bindingResult0);
                }
            }

            /// <summary>
            /// HasPurchaseSettings drives obj141's Visibility through BoolToVisibility.
            /// </summary>
            private void Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_3783253041(int phase)
            {
                bool value;
                if(!TryGet_ViewModel_HasPurchaseSettings(out value))
                {
                    return;
                }
                global::Microsoft.UI.Xaml.Visibility __bindingResult0 = global::Valdarex.WinUI.Controls.VisibilityHelpers.BoolToVisibility(value);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj141, __bindingResult0);
                }
            }

            /// <summary>
            /// Runs every Invoke_ method registered during this pass, once each, and passes on the
            /// same phase so each method applies its own write gate.
            /// </summary>
            private void CompleteUpdate(int phase)
            {
                global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> pendingUpdates = PendingFunctionBindings;
                // Swaps in a fresh dictionary before iterating. Any registration made while the
                // functions run goes into the new dictionary instead of changing the one being
                // enumerated, and the next pass starts empty.
                PendingFunctionBindings = new System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();
                foreach (InvokeFunctionDelegate function in pendingUpdates.Values)
                {
                    // Each entry is keyed by a binding name. Several registrations of the same
                    // name in one pass collapse to one call here. For example, IsAuditoriaTab,
                    // IsUsuariosTab and Update_ itself all register the VisibleUnlessOwnScroll
                    // binding, and it still runs once.
                    function(phase);
                }
            }
            
            /// <summary>
            /// Entry point for one refresh pass over the whole page. It pushes view model values
            /// first, then registers the helper-based bindings, and runs them last in
            /// CompleteUpdate.
            /// </summary>
            private void Update_(global::Valdarex.WinUI.Views.SettingsPage obj, int phase)
            {
                // Reads the view model only when the page is non-null and phase has bit 31, 30 or
                // 0 set. Otherwise no view model property is re-read in this pass.
                if((global::Microsoft.UI.Xaml.Controls.Page)obj != null && (phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    // Update_ViewModel runs before the four registrations below it. This order is
                    // needed so that, by the time CompleteUpdate calls the pending functions,
                    // their TryGet_ reads see this pass's view model.
                    Update_ViewModel(obj.ViewModel, phase);
                    // These four bindings use dataRoot helpers. They are registered here directly
                    // as well as from property updates, so they are queued even when no individual
                    // property update asks for them.
                    Update_M_VisibleUnlessOwnScroll_971279533(phase);
                    Update_M_IsEmpty_4086380296(phase);
                    Update_M_VisibleUnless_1096407126(phase);
                    Update_M_VisibleUnless_25875493(phase);
                }
                // These registrations run even when the page check above fails. Each Invoke_ then
                // relies on its TryGet_ returning false to leave its target untouched.
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1401342576(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780(phase);
                // ProtocolVersion is read as a static member of SettingsPage, not from the view
                // model, so it is pushed on every pass whether or not a ViewModel is present.
                Update_Valdarex_WinUI_Views_SettingsPage_ProtocolVersion((global::System.String) global::Valdarex.WinUI.Views.SettingsPage.ProtocolVersion, phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2671607201(phase);
                // TimezoneDisplay is also a static SettingsPage member, pushed on every pass
                // independently of the view model.
                Update_Valdarex_WinUI_Views_SettingsPage_TimezoneDisplay((global::System.String) global::Valdarex.WinUI.Views.SettingsPage.TimezoneDisplay, phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_AsImageSource_2817912442(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_781746709(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1138655371(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1999380157(phase);
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_3783253041(phase);
                // Must stay last, so that every Invoke_ registered above, and by Update_ViewModel,
                // runs after all direct writes of this pass.
                CompleteUpdate(phase);
            }

            /// <summary>
            /// Fans the SettingsViewModel out to one Update_ method per bound property. Properties
            /// are grouped by phase mask, and the mask alternates between the three-bit set (31,
            /// 30, 0) and the two-bit set (31, 0). The two-bit groups include the option lists and
            /// collections such as Languages, Themes and the CostSheet option sets. An update with
            /// only bit 30 set refreshes the editable values but not those lists.
            /// </summary>
            private void Update_ViewModel(global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel obj, int phase)
            {
                // Re-hooks change listeners before the null check, so switching from one ViewModel
                // to null still detaches from the old instance's notifications.
                bindingsTracking. UpdateChildListeners_ViewModel(obj);
                // With a null ViewModel nothing below runs, and every directly bound element keeps
                // its last value.
                if((object)obj != null)
                {
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_IsAuditoriaTab((global::System.Boolean) obj.IsAuditoriaTab, phase);
                        Update_ViewModel_IsUsuariosTab((global::System.Boolean) obj.IsUsuariosTab, phase);
                        Update_ViewModel_IsPosTab((global::System.Boolean) obj.IsPosTab, phase);
                        Update_ViewModel_IsComprasTab((global::System.Boolean) obj.IsComprasTab, phase);
                        Update_ViewModel_IsFichasTab((global::System.Boolean) obj.IsFichasTab, phase);
                        Update_ViewModel_IsGeneralTab((global::System.Boolean) obj.IsGeneralTab, phase);
                        Update_ViewModel_IsDispositivosTab((global::System.Boolean) obj.IsDispositivosTab, phase);
                        Update_ViewModel_IsEquiposTab((global::System.Boolean) obj.IsEquiposTab, phase);
                        Update_ViewModel_IsRespaldoTab((global::System.Boolean) obj.IsRespaldoTab, phase);
                        Update_ViewModel_IsActualizacionesTab((global::System.Boolean) obj.IsActualizacionesTab, phase);
                        Update_ViewModel_IsLicenciaTab((global::System.Boolean) obj.IsLicenciaTab, phase);
                        Update_ViewModel_Updates(obj.Updates, phase);
                        Update_ViewModel_BackupsLocation((global::System.String) obj.BackupsLocation, phase);
                        Update_ViewModel_BackupStatus((global::System.String) obj.BackupStatus, phase);
                        Update_ViewModel_Backups(obj.Backups, phase);
                        Update_ViewModel_ExportDiagnosticsCommand(obj.ExportDiagnosticsCommand, phase);
                        Update_ViewModel_DiagnosticsStatus((global::System.String) obj.DiagnosticsStatus, phase);
                        Update_ViewModel_CreateBackupCommand(obj.CreateBackupCommand, phase);
                        Update_ViewModel_RestoreFromFileCommand(obj.RestoreFromFileCommand, phase);
                        Update_ViewModel_AuthModeLabel((global::System.String) obj.AuthModeLabel, phase);
                        Update_ViewModel_LastSyncDisplay((global::System.String) obj.LastSyncDisplay, phase);
                        Update_ViewModel_DeviceId((global::System.String) obj.DeviceId, phase);
                        Update_ViewModel_CopyDeviceIdCommand(obj.CopyDeviceIdCommand, phase);
                        Update_ViewModel_CurrentPassword((global::System.String) obj.CurrentPassword, phase);
                        Update_ViewModel_NewPassword((global::System.String) obj.NewPassword, phase);
                        Update_ViewModel_ConfirmPassword((global::System.String) obj.ConfirmPassword, phase);
                        Update_ViewModel_PasswordErrorMessage((global::System.String) obj.PasswordErrorMessage, phase);
                        Update_ViewModel_ChangePasswordCommand(obj.ChangePasswordCommand, phase);
                        Update_ViewModel_PasswordStatusMessage((global::System.String) obj.PasswordStatusMessage, phase);
                        Update_ViewModel_IsConnected((global::System.Boolean) obj.IsConnected, phase);
                        Update_ViewModel_LicenseDisplay((global::System.String) obj.LicenseDisplay, phase);
                        Update_ViewModel_IsLocalMode((global::System.Boolean) obj.IsLocalMode, phase);
                        Update_ViewModel_NeedsReauthorization((global::System.Boolean) obj.NeedsReauthorization, phase);
                        Update_ViewModel_ConnectionResult((global::System.String) obj.ConnectionResult, phase);
                        Update_ViewModel_ReauthCode((global::System.String) obj.ReauthCode, phase);
                        Update_ViewModel_ReauthEmail((global::System.String) obj.ReauthEmail, phase);
                        Update_ViewModel_ReauthPassword((global::System.String) obj.ReauthPassword, phase);
                        Update_ViewModel_ReauthorizeDeviceCommand(obj.ReauthorizeDeviceCommand, phase);
                        Update_ViewModel_ConnectUrl((global::System.String) obj.ConnectUrl, phase);
                        Update_ViewModel_ConnectToServerCommand(obj.ConnectToServerCommand, phase);
                        Update_ViewModel_ConnectBlockedReason((global::System.String) obj.ConnectBlockedReason, phase);
                        Update_ViewModel_HasConnectBlockedReason((global::System.Boolean) obj.HasConnectBlockedReason, phase);
                        Update_ViewModel_ConnectedServer((global::System.String) obj.ConnectedServer, phase);
                        Update_ViewModel_ForceSyncCommand(obj.ForceSyncCommand, phase);
                        Update_ViewModel_VerifyWithServerCommand(obj.VerifyWithServerCommand, phase);
                        Update_ViewModel_IsVerifying((global::System.Boolean) obj.IsVerifying, phase);
                        Update_ViewModel_VerifyResult((global::System.String) obj.VerifyResult, phase);
                        Update_ViewModel_HasVerifyResult((global::System.Boolean) obj.HasVerifyResult, phase);
                        Update_ViewModel_VerifyDetails((global::System.String) obj.VerifyDetails, phase);
                        Update_ViewModel_HasVerifyDetails((global::System.Boolean) obj.HasVerifyDetails, phase);
                        Update_ViewModel_DisconnectCommand(obj.DisconnectCommand, phase);
                        Update_ViewModel_OrganizationCode((global::System.String) obj.OrganizationCode, phase);
                        Update_ViewModel_CopyOrganizationCodeCommand(obj.CopyOrganizationCodeCommand, phase);
                        Update_ViewModel_IsSyncing((global::System.Boolean) obj.IsSyncing, phase);
                        Update_ViewModel_SyncStatusText((global::System.String) obj.SyncStatusText, phase);
                        Update_ViewModel_LastSyncText((global::System.String) obj.LastSyncText, phase);
                        Update_ViewModel_BusinessName((global::System.String) obj.BusinessName, phase);
                    }
                    // Two-bit gate. For phase = 1 << 30 this group is skipped, so HasInstanceName
                    // and the Languages, DecimalSeparatorOptions and Themes sources are not
                    // re-read.
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_HasInstanceName((global::System.Boolean) obj.HasInstanceName, phase);
                        Update_ViewModel_Languages(obj.Languages, phase);
                        Update_ViewModel_DecimalSeparatorOptions(obj.DecimalSeparatorOptions, phase);
                        Update_ViewModel_Themes(obj.Themes, phase);
                    }
                    // Back to the three-bit gate for save, status and business icon properties.
                    // These refresh on any of bits 31, 30 or 0.
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_SaveCommand(obj.SaveCommand, phase);
                        Update_ViewModel_StatusMessage((global::System.String) obj.StatusMessage, phase);
                        Update_ViewModel_BaseCurrencyDisplay((global::System.String) obj.BaseCurrencyDisplay, phase);
                        Update_ViewModel_BusinessIconError((global::System.String) obj.BusinessIconError, phase);
                        Update_ViewModel_ChangeBusinessIconCommand(obj.ChangeBusinessIconCommand, phase);
                        Update_ViewModel_HasCustomBusinessIcon((global::System.Boolean) obj.HasCustomBusinessIcon, phase);
                        Update_ViewModel_ResetBusinessIconCommand(obj.ResetBusinessIconCommand, phase);
                        // BusinessIconPreview is passed as object. Its conversion to an image
                        // happens later, in the AsImageSource Invoke_ method run by
                        // CompleteUpdate.
                        Update_ViewModel_BusinessIconPreview((global::System.Object) obj.BusinessIconPreview, phase);
                        Update_ViewModel_InstanceName((global::System.String) obj.InstanceName, phase);
                        Update_ViewModel_InstanceNameError((global::System.String) obj.InstanceNameError, phase);
                        Update_ViewModel_HasInstanceNameError((global::System.Boolean) obj.HasInstanceNameError, phase);
                        Update_ViewModel_HasSettingsManage((global::System.Boolean) obj.HasSettingsManage, phase);
                    }
                    // The CostSheet block alternates gates property by property. Option lists such
                    // as CostSheetActivityOptions need bit 31 or 0, while the numeric inputs
                    // around them also refresh on bit 30.
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetActivityOptions(obj.CostSheetActivityOptions, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        // The CostSheet percent and volume inputs are passed without a cast,
                        // keeping the view model's own types for their Update_ methods.
                        Update_ViewModel_CostSheetVacationPercentInput(obj.CostSheetVacationPercentInput, phase);
                        Update_ViewModel_CostSheetProductionOverheadPercentInput(obj.CostSheetProductionOverheadPercentInput, phase);
                        Update_ViewModel_CostSheetOverheadSalarySharePercentInput(obj.CostSheetOverheadSalarySharePercentInput, phase);
                        Update_ViewModel_CostSheetAdminOverheadPercentInput(obj.CostSheetAdminOverheadPercentInput, phase);
                        Update_ViewModel_CostSheetDistributionOverheadPercentInput(obj.CostSheetDistributionOverheadPercentInput, phase);
                        Update_ViewModel_CostSheetPayrollTaxPercentInput(obj.CostSheetPayrollTaxPercentInput, phase);
                        Update_ViewModel_CostSheetSalesTaxPercentInput(obj.CostSheetSalesTaxPercentInput, phase);
                        Update_ViewModel_CostSheetMaxProfitPercentInput(obj.CostSheetMaxProfitPercentInput, phase);
                        Update_ViewModel_CostSheetMonthlyVolumeInput(obj.CostSheetMonthlyVolumeInput, phase);
                        Update_ViewModel_CostSheetVolumeIsPerDay((global::System.Boolean) obj.CostSheetVolumeIsPerDay, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetComponentUpdateOptions(obj.CostSheetComponentUpdateOptions, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetError((global::System.String) obj.CostSheetError, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetSigners(obj.CostSheetSigners, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetPriceRoundingStepInput(obj.CostSheetPriceRoundingStepInput, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetPriceRoundingOptions(obj.CostSheetPriceRoundingOptions, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_CostSheetMaxOverheadProductionInput(obj.CostSheetMaxOverheadProductionInput, phase);
                        Update_ViewModel_CostSheetMaxOverheadServicesInput(obj.CostSheetMaxOverheadServicesInput, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_CostMarginFormulaOptions(obj.CostMarginFormulaOptions, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_DefaultMarginInput(obj.DefaultMarginInput, phase);
                    }
                    // PriceRoundingOptions and PurchaseDestinationOptions are list sources and
                    // follow the two-bit gate like the other option sets.
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_PriceRoundingOptions(obj.PriceRoundingOptions, phase);
                        Update_ViewModel_PurchaseDestinationOptions(obj.PurchaseDestinationOptions, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_PosName((global::System.String) obj.PosName, phase);
                        Update_ViewModel_PinnedLimitInput(obj.PinnedLimitInput, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_OutOfStockOptions(obj.OutOfStockOptions, phase);
                    }
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_PosFreeLinesEnabled((global::System.Boolean) obj.PosFreeLinesEnabled, phase);
                        Update_ViewModel_PosEditLinesEnabled((global::System.Boolean) obj.PosEditLinesEnabled, phase);
                        Update_ViewModel_PosUseCustomersEnabled((global::System.Boolean) obj.PosUseCustomersEnabled, phase);
                    }
                    // CanUseOrdersSwitch sits alone under the two-bit gate, between three-bit
                    // groups. Its element, obj136, is not refreshed by a bit-30-only update.
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_CanUseOrdersSwitch((global::System.Boolean) obj.CanUseOrdersSwitch, phase);
                    }
                    // The final three-bit group covers order settings, SetTabCommand and the
                    // permission flags. CanViewAuditLog, CanManageDevices, CanLicense and
                    // CanUpdate refresh on any of the three bits.
                    if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                    {
                        Update_ViewModel_PosUseOrdersEnabled((global::System.Boolean) obj.PosUseOrdersEnabled, phase);
                        Update_ViewModel_CanChangeUseOrders((global::System.Boolean) obj.CanChangeUseOrders, phase);
                        Update_ViewModel_SetTabCommand(obj.SetTabCommand, phase);
                        Update_ViewModel_HasPurchaseSettings((global::System.Boolean) obj.HasPurchaseSettings, phase);
                        Update_ViewModel_CanViewAuditLog((global::System.Boolean) obj.CanViewAuditLog, phase);
                        Update_ViewModel_CanManageDevices((global::System.Boolean) obj.CanManageDevices, phase);
                        Update_ViewModel_CanLicense((global::System.Boolean) obj.CanLicense, phase);
                        Update_ViewModel_CanUpdate((global::System.Boolean) obj.CanUpdate, phase);
                    }
                }
            }

            /// <summary>
            /// Applies the IsAuditoriaTab flag in three ways. It sets obj5's Visibility, queues the
            /// VisibleUnlessOwnScroll binding, and sets obj145's IsActive.
            /// </summary>
            private void Update_ViewModel_IsAuditoriaTab(global::System.Boolean obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    // Maps the bool directly: true becomes Visible and false becomes Collapsed. No
                    // helper is involved, unlike the Invoke_ methods.
                    Update_ViewModel_IsAuditoriaTab_Cast_IsAuditoriaTab_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
                // Called outside the phase check. The registration method applies the same
                // three-bit gate itself, so for phase = 1 << 5 nothing is queued.
                Update_M_VisibleUnlessOwnScroll_971279533(phase);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    // Passes the raw bool to IsActive, so the tab button's active state and the
                    // panel's Visibility always come from the same read of IsAuditoriaTab.
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(obj145, obj);
                }
            }

            /// <summary>
            /// Same three effects as IsAuditoriaTab: obj4's Visibility, the VisibleUnlessOwnScroll
            /// binding and obj144's IsActive.
            /// </summary>
            private void Update_ViewModel_IsUsuariosTab(global::System.Boolean obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    Update_ViewModel_IsUsuariosTab_Cast_IsUsuariosTab_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
                // Both this tab and IsAuditoriaTab queue VisibleUnlessOwnScroll. The shared
                // dictionary key makes the binding run once per pass even when both flags change.
                Update_M_VisibleUnlessOwnScroll_971279533(phase);
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(obj144, obj);
                }
            }

            /// <summary>
            /// Queues the VisibleUnlessOwnScroll binding under a fixed key instead of running it at
            /// once. It runs later, after all view model properties of the pass have been written.
            /// </summary>
            private void Update_M_VisibleUnlessOwnScroll_971279533(int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    // Assigning by key overwrites any earlier entry. Repeated calls within one
                    // pass leave exactly one pending invocation.
                    PendingFunctionBindings["M_VisibleUnlessOwnScroll_971279533"] = Invoke_M_VisibleUnlessOwnScroll_971279533;
                }
            }
            
            /// <summary>
            /// Final step for IsUsuariosTab's Visibility. It re-checks the phase gate before
            /// writing obj4, so it is also safe to call directly with any phase.
            /// </summary>
            private void Update_ViewModel_IsUsuariosTab_Cast_IsUsuariosTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj4, obj);
                }
            }

            /// <summary>
            /// Writes IsAuditoriaTab's converted Visibility to obj5, under the same three-bit gate.
            /// </summary>
            private void Update_ViewModel_IsAuditoriaTab_Cast_IsAuditoriaTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj5, obj);
                }
            }

            /// <summary>
            /// IsPosTab sets obj8's Visibility and obj140's IsActive. Unlike IsAuditoriaTab and
            /// IsUsuariosTab, it does not queue VisibleUnlessOwnScroll.
            /// </summary>
            private void Update_ViewModel_IsPosTab(global::System.Boolean obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    Update_ViewModel_IsPosTab_Cast_IsPosTab_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(obj140, obj);
                }
            }

            /// <summary>
            /// Writes the IsPosTab Visibility to obj8.
            /// </summary>
            private void Update_ViewModel_IsPosTab_Cast_IsPosTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj8, obj);
                }
            }

            /// <summary>
            /// IsComprasTab sets obj9's Visibility from the flag and passes the raw flag to
            /// obj141's IsActive.
            /// </summary>
            private void Update_ViewModel_IsComprasTab(global::System.Boolean obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    Update_ViewModel_IsComprasTab_Cast_IsComprasTab_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(obj141, obj);
                }
            }

            /// <summary>
            /// Writes the IsComprasTab Visibility to obj9.
            /// </summary>
            private void Update_ViewModel_IsComprasTab_Cast_IsComprasTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj9, obj);
                }
            }

            /// <summary>
            /// IsFichasTab sets obj10's Visibility and obj142's IsActive, with no
            /// VisibleUnlessOwnScroll registration.
            /// </summary>
            private void Update_ViewModel_IsFichasTab(global::System.Boolean obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    Update_ViewModel_IsFichasTab_Cast_IsFichasTab_To_Visibility(obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Valdarex_WinUI_Controls_SettingsTabButton_IsActive(obj142, obj);
                }
            }

            /// <summary>
            /// Writes the IsFichasTab Visibility to obj10. This is the last tab handler here, and
            /// it keeps the same three-bit gate as the others.
            /// </summary>
            private void Update_ViewModel_IsFichasTab_Cast_IsFichasTab_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 30) | (1 << 0))) != 0)
                {
                    SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj10, obj);
                }
            }
        }
    }
}
