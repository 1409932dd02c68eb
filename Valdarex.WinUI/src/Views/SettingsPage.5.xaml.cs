/*
 * Pushes view-model values onto the settings page's controls. Each Update_* method receives one
 * property value and a phase bit set. When the phase passes a mask, the method either writes the
 * value straight into a named control through XamlBindingSetters or stores a helper's Invoke_*
 * delegate in PendingFunctionBindings. Values behind StringToVisibility, BoolToVisibility, IsEmpty
 * and VisibleUnless are never applied here; their helpers stay pending under their own keys until
 * a later pass runs them. Async command and backup-collection properties first move
 * bindingsTracking child listeners to the new object, so later changes on that object are still
 * observed.
 */
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
    private partial class SettingsPage_obj1_Bindings
    {
        /// <summary>
        /// Shows the backup status text on obj28 and, for a non-null value, queues the
        /// StringToVisibility helper tied to it. The text is written on every passing phase,
        /// including when the value is null.
        /// </summary>
        private void Update_ViewModel_BackupStatus(
            global::System.String obj,
            int phase
        )
        {
            // A null status does not queue the visibility helper, so the visibility last produced
            // from this status stays in place until a non-null string arrives.
            if (obj != null)
            {
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059(
                    phase
                );
            }
            // The mask -1073741823 is 0xC0000001, with bits 31, 30 and 0 set, so any phase
            // carrying one of them passes. For example, phase 1 passes because 1 & mask is 1,
            // while phase 2 fails because 2 & mask is 0.
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj28,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Stores the delegate instead of calling it. Because the dictionary is keyed by helper
        /// name, a second store in the same round replaces the first and leaves one pending entry.
        /// </summary>
        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_1002689059
                );
            }
        }

        /// <summary>
        /// Rebinds the backup list in three steps. First, change listeners move to the new
        /// collection. Then its Count queues the empty-state helper. Finally the collection itself
        /// becomes obj30's ItemsSource.
        /// </summary>
        private void Update_ViewModel_Backups(
            global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow> obj,
            int phase
        )
        {
            // Runs before any phase check, so listeners follow the current collection even on
            // phases that write nothing to the page. Without this step, changes on a replaced
            // collection would not be tracked.
            bindingsTracking.UpdateChildListeners_ViewModel_Backups(obj);
            // With a null collection the Count path is skipped, so IsEmpty is not queued, while
            // the ItemsSource branch below can still set obj30 to null.
            if (obj != null)
            {
                // Count is read only for phases passing the three-bit mask. A phase of bit 30
                // alone passes here but fails the ItemsSource mask below, so the count can be
                // refreshed without rebinding the list.
                if ((phase & -1073741823) != 0)
                {
                    Update_ViewModel_Backups_Count(obj.Count, phase);
                }
            }
            // This mask, -2147483647, is 0x80000001 with only bits 31 and 0 set, so it skips a
            // phase of bit 30 alone. For phase 0x40000000, 0x40000000 & 0x80000001 is 0 and obj30
            // keeps its current ItemsSource.
            if ((phase & -2147483647) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(
                    obj30,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Forwards only the phase, so every count change that reaches here leads to the
        /// empty-state helper being queued. No count value is written to a control directly.
        /// </summary>
        private void Update_ViewModel_Backups_Count(
            global::System.Int32 obj,
            int phase
        )
        {
            Update_M_IsEmpty_4086380296(phase);
        }

        /// <summary>
        /// Queues IsEmpty under its own key. The backup list's empty state is produced later from
        /// this pending entry, not during this call.
        /// </summary>
        private void Update_M_IsEmpty_4086380296(int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["M_IsEmpty_4086380296"] = (
                    Invoke_M_IsEmpty_4086380296
                );
            }
        }

        /// <summary>
        /// Binds the export-diagnostics async command to obj31's Command. Listeners move to the new
        /// command first, so its own property changes stay observed after the instance is replaced.
        /// </summary>
        private void Update_ViewModel_ExportDiagnosticsCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_ExportDiagnosticsCommand(
                obj
            );
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj31,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Mirrors the backup status pair: the text goes to obj32, and a non-null value queues a
        /// separate StringToVisibility helper.
        /// </summary>
        private void Update_ViewModel_DiagnosticsStatus(
            global::System.String obj,
            int phase
        )
        {
            if (obj != null)
            {
                Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789(
                    phase
                );
            }
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj32,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Uses a different suffix and key from the backup status helper. Sharing a key would let
        /// one entry replace the other while both are pending.
        /// </summary>
        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_StringToVisibility_619325789
                );
            }
        }

        /// <summary>
        /// Restore-from-file command goes to obj39, using the same order as the other async
        /// commands: retarget listeners first, then assign the command.
        /// </summary>
        private void Update_ViewModel_RestoreFromFileCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_RestoreFromFileCommand(
                obj
            );
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj39,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Create-backup command goes to obj40. Listeners are refreshed on every call, even when
        /// the phase check fails.
        /// </summary>
        private void Update_ViewModel_CreateBackupCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_CreateBackupCommand(obj);
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj40,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Printer options become obj46's ItemsSource without any listener refresh. Only the
        /// narrower mask applies, so a phase of bit 30 alone leaves the current list bound.
        /// </summary>
        private void Update_ViewModel_TicketPrinters(
            global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.TicketPrinterOption> obj,
            int phase
        )
        {
            if ((phase & -2147483647) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormComboBox_ItemsSource(
                    obj46,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Test-print command is bound to obj47. HasTicketPrinter below also writes to obj47, so
        /// that button's command and its enabled state come from two separate properties.
        /// </summary>
        private void Update_ViewModel_TestTicketPrinterCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_TestTicketPrinterCommand(
                obj
            );
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj47,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Sets obj47's IsEnabled straight from the boolean, so false disables the test-print
        /// button on any passing phase.
        /// </summary>
        private void Update_ViewModel_HasTicketPrinter(
            global::System.Boolean obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(
                    obj47,
                    obj
                );
            }
        }

        /// <summary>
        /// Printer status text goes to obj48, and a null value is passed through to the setter
        /// unchanged.
        /// </summary>
        private void Update_ViewModel_TicketPrinterStatus(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj48,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// One auth-mode label feeds two KeyValueRow targets, obj49 and obj64. Both are set in the
        /// same passing phase, so the two rows always show the same value.
        /// </summary>
        private void Update_ViewModel_AuthModeLabel(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(
                    obj49,
                    obj,
                    null
                );
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(
                    obj64,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// LastSyncDisplay fills KeyValueRow obj50. It is a separate property from LastSyncText,
        /// which feeds the Run targets further down.
        /// </summary>
        private void Update_ViewModel_LastSyncDisplay(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(
                    obj50,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The device identifier is shown in obj51. Copying it goes through the separate command
        /// bound to obj52.
        /// </summary>
        private void Update_ViewModel_DeviceId(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(
                    obj51,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The copy command is a plain IRelayCommand, so unlike the async commands no child
        /// listeners are moved before it is assigned.
        /// </summary>
        private void Update_ViewModel_CopyDeviceIdCommand(
            global::CommunityToolkit.Mvvm.Input.IRelayCommand obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj52,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Pushes the current-password value into FormPasswordBox obj53. The new and confirm fields
        /// below each follow the same single-target pattern, on obj54 and obj55.
        /// </summary>
        private void Update_ViewModel_CurrentPassword(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormPasswordBox_Password(
                    obj53,
                    obj,
                    null
                );
            }
        }

        private void Update_ViewModel_NewPassword(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormPasswordBox_Password(
                    obj54,
                    obj,
                    null
                );
            }
        }

        private void Update_ViewModel_ConfirmPassword(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormPasswordBox_Password(
                    obj55,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The error message reaches FormErrorBanner obj56 through its ErrorMessage setter, and a
        /// null value is forwarded as is.
        /// </summary>
        private void Update_ViewModel_PasswordErrorMessage(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormErrorBanner_ErrorMessage(
                    obj56,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Change-password async command goes to obj57 after its listeners are retargeted.
        /// </summary>
        private void Update_ViewModel_ChangePasswordCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_ChangePasswordCommand(
                obj
            );
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj57,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The password status message has its own TextBlock, obj58, so it is shown apart from the
        /// error banner at obj56.
        /// </summary>
        private void Update_ViewModel_PasswordStatusMessage(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj58,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// IsConnected writes nothing directly. Every call only queues its BoolToVisibility helper,
        /// so any visibility tied to the connection follows on the deferred pass.
        /// </summary>
        private void Update_ViewModel_IsConnected(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780(
                phase
            );
        }

        /// <summary>
        /// Keyed by helper name, so storing this entry more than once within a phase still leaves a
        /// single pending entry for the helper.
        /// </summary>
        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780
                );
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1124603780
                );
            }
        }

        /// <summary>
        /// The version text goes to TextBlock obj60 on every passing phase.
        /// </summary>
        private void Update_ViewModel_AppVersionText(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj60,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The server protocol text goes to obj61. Whether it is visible is decided separately by
        /// the HasServerProtocol helper.
        /// </summary>
        private void Update_ViewModel_ServerProtocolText(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj61,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Text and visibility come from two properties, so ServerProtocolText can change while
        /// this helper stays unqueued, and the reverse.
        /// </summary>
        private void Update_ViewModel_HasServerProtocol(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_4054356804(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_4054356804(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_4054356804"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_4054356804
                );
            }
        }

        /// <summary>
        /// ProtocolDiffers writes no control directly and only queues its own BoolToVisibility
        /// entry.
        /// </summary>
        private void Update_ViewModel_ProtocolDiffers(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1411972218(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1411972218(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1411972218"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1411972218
                );
            }
        }

        /// <summary>
        /// HasProtocolNotice queues only the visibility helper. The notice text itself is written
        /// to obj90 by Update_ViewModel_ProtocolNotice.
        /// </summary>
        private void Update_ViewModel_HasProtocolNotice(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_3689192719(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_3689192719(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_3689192719"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_3689192719
                );
            }
        }

        /// <summary>
        /// The licence display goes to KeyValueRow obj65, the same row type that shows the auth
        /// mode at obj64.
        /// </summary>
        private void Update_ViewModel_LicenseDisplay(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(
                    obj65,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// IsLocalMode queues its own BoolToVisibility entry on every call. The queuing method
        /// applies the phase mask.
        /// </summary>
        private void Update_ViewModel_IsLocalMode(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2220389365
                );
            }
        }

        /// <summary>
        /// NeedsReauthorization also only queues a helper. The reauthorization fields at obj70 to
        /// obj73 get their values from other properties.
        /// </summary>
        private void Update_ViewModel_NeedsReauthorization(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_235745288
                );
            }
        }

        /// <summary>
        /// The connection result text goes to obj69 on passing phases.
        /// </summary>
        private void Update_ViewModel_ConnectionResult(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj69,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The reauthorization code goes into FormTextBox obj70. Email and password follow in obj71
        /// and obj72, each from its own property.
        /// </summary>
        private void Update_ViewModel_ReauthCode(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(
                    obj70,
                    obj,
                    null
                );
            }
        }

        private void Update_ViewModel_ReauthEmail(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(
                    obj71,
                    obj,
                    null
                );
            }
        }

        private void Update_ViewModel_ReauthPassword(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormPasswordBox_Password(
                    obj72,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Reauthorize async command goes to obj73, with listeners retargeted before the phase
        /// check.
        /// </summary>
        private void Update_ViewModel_ReauthorizeDeviceCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_ReauthorizeDeviceCommand(
                obj
            );
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj73,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The connect URL is written into FormTextBox obj74 on passing phases.
        /// </summary>
        private void Update_ViewModel_ConnectUrl(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(
                    obj74,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Connect-to-server async command is bound to obj75 after its listeners move.
        /// </summary>
        private void Update_ViewModel_ConnectToServerCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_ConnectToServerCommand(
                obj
            );
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj75,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The blocked-reason text goes to obj76. Its visibility comes from
        /// HasConnectBlockedReason, so the text can be set while it stays hidden.
        /// </summary>
        private void Update_ViewModel_ConnectBlockedReason(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj76,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// HasConnectBlockedReason writes nothing itself and only queues its helper.
        /// </summary>
        private void Update_ViewModel_HasConnectBlockedReason(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_1523400937
                );
            }
        }

        /// <summary>
        /// The connected server value is shown in KeyValueRow obj77.
        /// </summary>
        private void Update_ViewModel_ConnectedServer(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(
                    obj77,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Force-sync async command goes to obj78 after listeners are refreshed.
        /// </summary>
        private void Update_ViewModel_ForceSyncCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_ForceSyncCommand(obj);
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj78,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Verify-with-server async command goes to obj79.
        /// </summary>
        private void Update_ViewModel_VerifyWithServerCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_VerifyWithServerCommand(
                obj
            );
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj79,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// IsVerifying drives two outputs. It queues its visibility helper, and it sets obj80's
        /// ProgressRing IsActive straight from the boolean on passing phases.
        /// </summary>
        private void Update_ViewModel_IsVerifying(
            global::System.Boolean obj,
            int phase
        )
        {
            // The helper is called before the phase check here, but the queuing method applies the
            // same mask itself, so a failing phase queues nothing.
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004(
                phase
            );
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(
                    obj80,
                    obj
                );
            }
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2290706004
                );
            }
        }

        /// <summary>
        /// The verify result text goes to obj81. HasVerifyResult separately decides whether it is
        /// visible.
        /// </summary>
        private void Update_ViewModel_VerifyResult(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj81,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// HasVerifyResult only queues its BoolToVisibility entry.
        /// </summary>
        private void Update_ViewModel_HasVerifyResult(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_382642777
                );
            }
        }

        /// <summary>
        /// The verify details list is set as obj82's ItemsSource under the wider three-bit mask.
        /// The backup and option lists use the narrower one, so only this list is rebound on a
        /// bit-30-only phase.
        /// </summary>
        private void Update_ViewModel_VerifyDetails(
            global::System.Collections.Generic.IReadOnlyList<global::System.String> obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(
                    obj82,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// HasVerifyDetails queues the helper that decides whether the details list is visible.
        /// </summary>
        private void Update_ViewModel_HasVerifyDetails(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_733322648
                );
            }
        }

        /// <summary>
        /// The new server URL goes into FormTextBox obj83. The change-address command that sits
        /// beside it is bound to obj84.
        /// </summary>
        private void Update_ViewModel_NewServerUrl(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(
                    obj83,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Change-server-address async command is bound after its listeners are retargeted.
        /// </summary>
        private void Update_ViewModel_ChangeServerAddressCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_ChangeServerAddressCommand(
                obj
            );
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj84,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// Disconnect is a plain IRelayCommand, so it is assigned to obj85 with no listener step.
        /// </summary>
        private void Update_ViewModel_DisconnectCommand(
            global::CommunityToolkit.Mvvm.Input.IRelayCommand obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj85,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The organization code is shown in KeyValueRow obj88. Its copy command is bound to obj89.
        /// </summary>
        private void Update_ViewModel_OrganizationCode(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_KeyValueRow_Value(
                    obj88,
                    obj,
                    null
                );
            }
        }

        private void Update_ViewModel_CopyOrganizationCodeCommand(
            global::CommunityToolkit.Mvvm.Input.IRelayCommand obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj89,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The protocol notice text goes to obj90. Its visibility comes from the HasProtocolNotice
        /// helper.
        /// </summary>
        private void Update_ViewModel_ProtocolNotice(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj90,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The search-update command goes to obj91 with no listener refresh. CanSearchUpdate
        /// controls visibility through a helper rather than IsEnabled.
        /// </summary>
        private void Update_ViewModel_SearchUpdateCommand(
            global::CommunityToolkit.Mvvm.Input.IRelayCommand obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(
                    obj91,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// CanSearchUpdate only queues its helper and writes no control itself.
        /// </summary>
        private void Update_ViewModel_CanSearchUpdate(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_67155612(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_67155612(
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_67155612"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_67155612
                );
            }
        }

        /// <summary>
        /// IsSyncing is converted inline, without a helper, to obj93's Visibility. The same value
        /// also queues VisibleUnless under a separate key.
        /// </summary>
        private void Update_ViewModel_IsSyncing(
            global::System.Boolean obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                // Example: IsSyncing true with phase 1 gives Visibility.Visible on obj93, and
                // false gives Collapsed. With phase 2 nothing is converted and obj93 keeps its
                // current visibility.
                Update_ViewModel_IsSyncing_Cast_IsSyncing_To_Visibility(
                    obj ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed,
                    phase
                );
            }
            // Sits outside the phase check, but the queuing method tests the mask itself, so
            // failing phases still queue nothing.
            Update_M_VisibleUnless_1096407126(phase);
        }

        private void Update_M_VisibleUnless_1096407126(int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                PendingFunctionBindings["M_VisibleUnless_1096407126"] = (
                    Invoke_M_VisibleUnless_1096407126
                );
            }
        }

        /// <summary>
        /// The caller already tested the same mask, so this check always passes when the method is
        /// reached from Update_ViewModel_IsSyncing.
        /// </summary>
        private void Update_ViewModel_IsSyncing_Cast_IsSyncing_To_Visibility(
            global::Microsoft.UI.Xaml.Visibility obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(
                    obj93,
                    obj
                );
            }
        }

        /// <summary>
        /// One sync status string feeds two TextBlocks, obj94 and obj96, in the same pass, so both
        /// always show the same status.
        /// </summary>
        private void Update_ViewModel_SyncStatusText(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj94,
                    obj,
                    null
                );
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj96,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// LastSyncText is written to two Run elements, obj95 and obj97. Only the inline text
        /// inside each TextBlock changes; surrounding runs are left as they are.
        /// </summary>
        private void Update_ViewModel_LastSyncText(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Documents_Run_Text(
                    obj95,
                    obj,
                    null
                );
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Documents_Run_Text(
                    obj97,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The business name goes into FormTextBox obj98 on passing phases.
        /// </summary>
        private void Update_ViewModel_BusinessName(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormTextBox_Text(
                    obj98,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// HasInstanceName only queues its visibility helper.
        /// </summary>
        private void Update_ViewModel_HasInstanceName(
            global::System.Boolean obj,
            int phase
        )
        {
            Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2671607201(
                phase
            );
        }

        private void Update_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2671607201(
            int phase
        )
        {
            // Unlike the other visibility helpers here, this one uses -2147483647. A bit-30-only
            // phase does not queue it, because 0x40000000 & 0x80000001 is 0, while phase 1 does.
            if ((phase & -2147483647) != 0)
            {
                PendingFunctionBindings["Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2671607201"] = (
                    Invoke_Valdarex_WinUI_Controls_VisibilityHelpers_M_BoolToVisibility_2671607201
                );
            }
        }

        /// <summary>
        /// The language options become obj101's ItemsSource only under the narrower mask.
        /// </summary>
        private void Update_ViewModel_Languages(
            global::System.Collections.Generic.IReadOnlyList<global::Valdarex.Ui.Core.Views.Settings.LanguageOption> obj,
            int phase
        )
        {
            if ((phase & -2147483647) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormComboBox_ItemsSource(
                    obj101,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The decimal separator options go to obj102 under the same narrower mask as the
        /// languages.
        /// </summary>
        private void Update_ViewModel_DecimalSeparatorOptions(
            global::System.Collections.Generic.IReadOnlyList<global::Valdarex.Ui.Core.Views.Settings.DecimalSeparatorOption> obj,
            int phase
        )
        {
            if ((phase & -2147483647) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormComboBox_ItemsSource(
                    obj102,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The theme options go to obj103. Like the other option lists, they are not rebound on a
        /// bit-30-only phase.
        /// </summary>
        private void Update_ViewModel_Themes(
            global::System.Collections.Generic.IReadOnlyList<global::Valdarex.Ui.Core.Views.Settings.ThemeOption> obj,
            int phase
        )
        {
            if ((phase & -2147483647) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_FormComboBox_ItemsSource(
                    obj103,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// One save command serves four SaveStatusRow targets: obj104, obj129, obj141 and obj149.
        /// Every section's save row runs the same command, and listeners are moved once for all
        /// four.
        /// </summary>
        private void Update_ViewModel_SaveCommand(
            global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj,
            int phase
        )
        {
            bindingsTracking.UpdateChildListeners_ViewModel_SaveCommand(obj);
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_SaveStatusRow_Command(
                    obj104,
                    obj,
                    null
                );
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_SaveStatusRow_Command(
                    obj129,
                    obj,
                    null
                );
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_SaveStatusRow_Command(
                    obj141,
                    obj,
                    null
                );
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_SaveStatusRow_Command(
                    obj149,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// StatusMessage goes to the same four rows, so a message set after a save appears in every
        /// row at once, not only the one that was used.
        /// </summary>
        private void Update_ViewModel_StatusMessage(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_SaveStatusRow_Message(
                    obj104,
                    obj,
                    null
                );
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_SaveStatusRow_Message(
                    obj129,
                    obj,
                    null
                );
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_SaveStatusRow_Message(
                    obj141,
                    obj,
                    null
                );
                XamlBindingSetters.Set_Valdarex_WinUI_Controls_SaveStatusRow_Message(
                    obj149,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// The base currency is shown read-only in TextBlock obj105.
        /// </summary>
        private void Update_ViewModel_BaseCurrencyDisplay(
            global::System.String obj,
            int phase
        )
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj105,
                    obj,
                    null
                );
            }
        }

        /// <summary>
        /// This value comes from the page's own TimezoneDisplay property rather than the ViewModel,
        /// and it is applied under the narrower mask.
        /// </summary>
        private void Update_Valdarex_WinUI_Views_SettingsPage_TimezoneDisplay(
            global::System.String obj,
            int phase
        )
        {
            // For phase 0x80000000 the check gives 0x80000000 & 0x80000001, which is non-zero, so
            // obj106 is updated. A bit-30-only phase leaves obj106 unchanged.
            if ((phase & -2147483647) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(
                    obj106,
                    obj,
                    null
                );
            }
        }
    }
}
