/*
 * Holds the settings screen's state as generated observable properties and has no logic of its
 * own: other code assigns them and the bound view reads them. Each [ObservableProperty] partial
 * property gets a generated body that stores the value and raises PropertyChanging and
 * PropertyChanged. Both events are skipped when the new value equals the old one by default
 * equality.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Settings;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// None of the string properties has an initializer, so each reads as null until first
    /// assigned, even though its type is non-nullable.
    /// </summary>
    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    [ObservableProperty] public partial bool IsSyncing { get; set; }
    [ObservableProperty] public partial string SyncStatusText { get; set; }
    [ObservableProperty] public partial string LastSyncText { get; set; }

    // === BUSINESS ICON ===
    [ObservableProperty] public partial object? BusinessIconPreview { get; set; }
    [ObservableProperty] public partial bool HasCustomBusinessIcon { get; set; }
    [ObservableProperty] public partial string BusinessIconError { get; set; }
    
    [ObservableProperty] public partial bool IsConnected { get; set; }
    [ObservableProperty] public partial string ConnectedServer { get; set; }
    [ObservableProperty] public partial string OrganizationCode { get; set; }
    [ObservableProperty] public partial string ConnectUrl { get; set; }
    [ObservableProperty] public partial string ConnectionResult { get; set; }
    [ObservableProperty] public partial bool IsConnecting { get; set; }
    [ObservableProperty] public partial string? ServerProtocol { get; set; }
    [ObservableProperty] public partial string? ServerVersion { get; set; }
    [ObservableProperty] public partial string NewServerUrl { get; set; }
    [ObservableProperty] public partial bool IsChangingServer { get; set; }
    [ObservableProperty] public partial bool NeedsReauthorization { get; set; }
    [ObservableProperty] public partial string ReauthCode { get; set; }
    [ObservableProperty] public partial string ReauthEmail { get; set; }
    [ObservableProperty] public partial string ReauthPassword { get; set; }

    [ObservableProperty] public partial string CurrentPassword { get; set; }
    [ObservableProperty] public partial string NewPassword { get; set; }
    [ObservableProperty] public partial string ConfirmPassword { get; set; }
    [ObservableProperty] public partial string PasswordErrorMessage { get; set; }
    [ObservableProperty] public partial bool HasPasswordError { get; set; }
    [ObservableProperty] public partial string PasswordStatusMessage { get; set; }
    [ObservableProperty] public partial string BaseCurrencyDisplay { get; set; }
    
    [ObservableProperty] public partial bool IsVerifying { get; set; }
    [ObservableProperty] public partial string VerifyResult { get; set; }
    /// <summary>
    /// A change is raised only when a whole new list is assigned. IReadOnlyList carries no change
    /// events, so the view does not see edits made to the same list.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<string> VerifyDetails { get; set; }
    [ObservableProperty] public partial string BackupStatus { get; set; }
    [ObservableProperty] public partial string DiagnosticsStatus { get; set; }
    
    /// <summary>
    /// Assigning the same printer name again raises nothing, because equal strings compare equal.
    /// </summary>
    [ObservableProperty] public partial string SelectedTicketPrinter { get; set; }
    [ObservableProperty] public partial string TicketPrinterStatus { get; set; }


}
