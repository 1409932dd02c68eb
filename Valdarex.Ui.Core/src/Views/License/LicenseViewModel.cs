using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Licensing.Models;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.License;

/// <summary>
/// Formats the license status, machine fingerprint and offline activation of the
/// management surface: validity, hardware fingerprint and signed-token activation.
/// </summary>
public partial class LicenseViewModel : ObservableObject
{
    private readonly ILicenseStateService _licenseState;
    private readonly IMachineFingerprint _fingerprintService;
    private readonly IAuditLogger _auditLogger;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private bool _isValid;

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    private string _customer;

    [ObservableProperty]
    private string _expiresText;

    [ObservableProperty]
    private string _fingerprintHash;

    [ObservableProperty]
    private string _fingerprintExport;

    [ObservableProperty]
    private string _licenseInput;

    [ObservableProperty]
    private string _activationMessage;

    [ObservableProperty]
    private bool _hasActivationError;

    public LicenseViewModel(
        ILicenseStateService licenseState,
        IMachineFingerprint fingerprintService,
        IAuditLogger auditLogger,
        ISessionService session,
        ILocalizationService loc)
    {
        _licenseState = licenseState;
        _fingerprintService = fingerprintService;
        _auditLogger = auditLogger;
        _session = session;
        _loc = loc;
        _statusText = string.Empty;
        _customer = string.Empty;
        _expiresText = string.Empty;
        _fingerprintHash = string.Empty;
        _fingerprintExport = string.Empty;
        _licenseInput = string.Empty;
        _activationMessage = string.Empty;
        EnabledFeatures = new();
    }

    /// <summary>Computes the hardware fingerprint and loads the current license.</summary>
    public void Initialize()
    {
        var fingerprint = _fingerprintService.Generate();
        FingerprintHash = fingerprint.Hash;
        FingerprintExport = _licenseState.OrganizationId is { } orgId
            ? LicenseRequestCode.Encode(orgId, fingerprint.Components)
            : string.Empty;

        Refresh();
    }

    /// <summary>
    /// Reloads the license state (status, customer, expiry, enabled features) without
    /// re-computing the fingerprint. Called after an activation so an already-initialized
    /// view reflects the new license.
    /// </summary>
    private void Refresh()
    {
        var result = _licenseState.Current;
        IsValid = result.IsValid;
        StatusText = _loc.Get(result.Status switch
        {
            LicenseStatus.Valid => "Str_License_StatusValid",
            LicenseStatus.NotActivated => "Str_License_StatusNotActivated",
            LicenseStatus.Expired => "Str_License_StatusExpired",
            LicenseStatus.InvalidSignature => "Str_License_StatusInvalidSignature",
            LicenseStatus.FingerprintMismatch => "Str_License_StatusFingerprintMismatch",
            LicenseStatus.Tampered => "Str_License_StatusTampered",
            LicenseStatus.ClockAnomaly => "Str_License_StatusClockAnomaly",
            LicenseStatus.WrongOrganization => "Str_License_StatusWrongOrganization",
            _ => "Str_License_StatusNotActivated",
        });
        Customer = result.Token?.Customer ?? string.Empty;
        ExpiresText = result.Token?.ExpiresAt
            ?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)
            ?? _loc.Get("Str_License_Perpetual");

        EnabledFeatures.Clear();
        if (result.Token is { } token)
        {
            foreach (var line in GrantDisplay.Lines(_loc, GrantSet.FromToken(token).Map))
            {
                EnabledFeatures.Add(line);
            }
        }
    }

    // Before anyone signs in (the start-up activation window, the login screen's link) the token
    // itself is the authority, as in the install wizard; inside a session it takes licensing.manage.
    public bool HasLicensingManage => !_session.IsAuthenticated || _session.Can("licensing.manage");

    // ── Properties ────────────────────────────────────────────────────────

    /// <summary>Display lines of the features granted by the current license.</summary>
    public ObservableCollection<string> EnabledFeatures { get; }

    /// <summary>
    /// Whether the last activation attempt succeeded. Derived from the message/error
    /// pair: a non-empty message with no error flag is the success state.
    /// </summary>
    public bool HasActivationSuccess => !HasActivationError && ActivationMessage.Length > 0;

    partial void OnActivationMessageChanged(string value) => OnPropertyChanged(nameof(HasActivationSuccess));

    partial void OnHasActivationErrorChanged(bool value) => OnPropertyChanged(nameof(HasActivationSuccess));

    // ── Commands ──────────────────────────────────────────────────────────

    /// <summary>
    /// Activates the license from the pasted token string. On success refreshes the
    /// status display and logs an audit entry; on failure shows the error message.
    /// Async — audit logging is async — so the call site must await it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasLicensingManage))]
    private async Task Activate()
    {
        if (!HasLicensingManage)
            return;

        var trimmed = LicenseInput.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            HasActivationError = true;
            ActivationMessage = _loc.Get("Str_License_InputRequired");
            return;
        }

        var result = _licenseState.Activate(trimmed);
        Refresh();

        if (result.IsValid)
        {
            HasActivationError = false;
            ActivationMessage = _loc.Get("Str_License_ActivationSuccess");
            LicenseInput = string.Empty;
            await _auditLogger.LogAsync(
                "license.activated",
                AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_LicenseActivated"), Customer));
        }
        else
        {
            HasActivationError = true;
            ActivationMessage = result.Message ?? _loc.Get("Str_License_ActivationFailed");
            await _auditLogger.LogAsync(
                "license.activation_failed",
                AuditCategory.Data,
                _loc.Get("Str_Audit_LicenseActivationFailed"));
        }
    }
}
