/*
 * Partial change hooks for the settings view model's generated properties: each hook re-raises
 * change notifications for the computed properties that depend on the changed value, asks commands
 * to re-check whether they can run, or adjusts a dependent field. Switching tabs refreshes every
 * tab flag and loads data for the backup and update tabs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Finance;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Licensing.Abstractions;
using Valdarex.Sync;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.Ui.Core.Services.Diagnostics;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.AuditLog;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Devices;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Users;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Settings;

public partial class SettingsViewModel : ObservableObject
{
    partial void OnInstanceNameErrorChanged(string value) => OnPropertyChanged(nameof(HasInstanceNameError));

    /// <summary>
    /// Every tab flag is raised on each change, so both the tab left and the tab entered update.
    /// The ticket printer card is included because it depends on the Devices tab.
    /// </summary>
    partial void OnCurrentTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsGeneralTab));
        OnPropertyChanged(nameof(IsPosTab));
        OnPropertyChanged(nameof(IsFichasTab));
        OnPropertyChanged(nameof(IsComprasTab));
        OnPropertyChanged(nameof(IsDispositivosTab));
        OnPropertyChanged(nameof(ShowTicketPrinterCard));
        OnPropertyChanged(nameof(IsUsuariosTab));
        OnPropertyChanged(nameof(IsAuditoriaTab));
        OnPropertyChanged(nameof(IsLicenciaTab));
        OnPropertyChanged(nameof(IsRespaldoTab));
        OnPropertyChanged(nameof(IsActualizacionesTab));
        OnPropertyChanged(nameof(IsEquiposTab));
        // The backup list is rebuilt each time the backup tab opens, and the update refresh is
        // skipped when Updates is null.
        if (value == "respaldo")
            LoadBackups();
        if (value == "actualizaciones")
            Updates?.Refresh();
    }

    partial void OnPosUseCustomersEnabledChanged(bool value)
    {
        // Turning customers off also turns orders off, but turning customers back on leaves orders
        // off.
        if (!value)
            PosUseOrdersEnabled = false;
    }

    partial void OnCostSheetVolumeIsPerDayChanged(bool value)
    {
        // Input that doesn't parse is left as typed. Example: 100 per month becomes 3.3333 per
        // day, and switching back gives 99.999.
        if (!DecimalInput.TryParse(CostSheetMonthlyVolumeInput, out var volume)) return;
        var converted = value ? volume / 30 : volume * 30;
        CostSheetMonthlyVolumeInput = FormatPercent(Math.Round(converted, 4));
    }

    partial void OnSyncStatusTextChanged(string value) => OnPropertyChanged(nameof(LastSyncDisplay));

    partial void OnLastSyncTextChanged(string value) => OnPropertyChanged(nameof(LastSyncDisplay));

    partial void OnIsConnectedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLocalMode));
        OnPropertyChanged(nameof(AuthModeLabel));
    }

    partial void OnIsConnectingChanged(bool value)
    {
        // The two commands re-check whether they can run, so their buttons follow the connecting
        // state.
        OnPropertyChanged(nameof(CanConnectNow));
        ConnectToServerCommand.NotifyCanExecuteChanged();
        ReauthorizeDeviceCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsVerifyingChanged(bool value)
    {
        // CanVerifyNow includes !IsVerifying, so the verify command is disabled while a check
        // runs.
        OnPropertyChanged(nameof(CanVerifyNow));
        VerifyWithServerCommand.NotifyCanExecuteChanged();
    }

    partial void OnVerifyResultChanged(string value) => OnPropertyChanged(nameof(HasVerifyResult));

    partial void OnVerifyDetailsChanged(IReadOnlyList<string> value) => OnPropertyChanged(nameof(HasVerifyDetails));
}
