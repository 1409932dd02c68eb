using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Branding;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Install;

/// <summary>
/// The first-run wizard: local install or join a server, the
/// brand-new organization, the first administrator, and the Owner's recovery
/// code. Each step is validated in the UI; validation failures never leave an
/// organization half-created.
/// </summary>
public partial class InstallWizardViewModel : ObservableObject
{
    private readonly LocalInstallService _localInstall;
    private readonly ServerConnection _connection;
    private readonly ServerEnrollmentClient _serverClient;
    private readonly Services.ILicenseStateService _licenseState;
    private readonly Valdarex.Licensing.Abstractions.IMachineFingerprint _fingerprint;
    private readonly IInstanceService _instances;
    private readonly ISessionService _session;
    private readonly INavigationService _navigation;
    private readonly ILocalizationService _loc;
    private readonly BusinessIconService _businessIcon;
    private readonly IFilePicker _filePicker;
    private readonly IProductImageEncoder _imageEncoder;
    private readonly PasswordRecoveryService? _recovery;
    private readonly Services.IApplicationHost? _applicationHost;

    public InstallWizardViewModel(
        LocalInstallService localInstall,
        ServerConnection connection,
        ServerEnrollmentClient serverClient,
        Services.ILicenseStateService licenseState,
        Valdarex.Licensing.Abstractions.IMachineFingerprint fingerprint,
        IInstanceService instances,
        ISessionService session,
        INavigationService navigation,
        ILocalizationService loc,
        BusinessIconService businessIcon,
        IFilePicker filePicker,
        IProductImageEncoder imageEncoder,
        PasswordRecoveryService? recovery = null,
        Services.IApplicationHost? applicationHost = null)
    {
        _localInstall = localInstall;
        _connection = connection;
        _serverClient = serverClient;
        _licenseState = licenseState;
        _fingerprint = fingerprint;
        _instances = instances;
        _session = session;
        _navigation = navigation;
        _loc = loc;
        _businessIcon = businessIcon;
        _filePicker = filePicker;
        _imageEncoder = imageEncoder;
        _recovery = recovery;
        _applicationHost = applicationHost;

        _instanceNameInput = string.Empty;
        _organizationName = _instances.Current.Name;
        _adminName = string.Empty;
        _adminEmail = string.Empty;
        AdminPassword = string.Empty;
        _serverUrl = "http://localhost:5050";
        _connectionStatus = string.Empty;
        _errorMessage = string.Empty;
        _progressMessage = string.Empty;

        Organizations = new ObservableCollection<OrganizationChoice>();
        _stepBeforeActivation = InstallWizardStep.Local;
        _requestCode = string.Empty;
        _activationOrganizationName = string.Empty;
        _licenseInput = string.Empty;
        _recoveryCode = string.Empty;
    }

    /// <summary>
    /// The administrator password is write-only from here: the wizard never
    /// mirrors it back to the view, and it is cleared — in the model and, through
    /// <see cref="PasswordCleared"/> <strong>before</strong> the step changes, in
    /// the view's own password box — the moment it has been used.
    /// <para>Clearing before the step change matters: a control's text normally
    /// becomes a source again only when it loses focus, and the step after
    /// provisioning is empty — so the box could be left showing the old password
    /// when the recovery-code card (which has no box) appears.</para>
    /// </summary>
    public string AdminPassword { private get; set; }

    /// <summary>
    /// Tells the view to wipe its own copy of a secret the model has just
    /// dropped. The view is the only holder of the clear-text the model never
    /// exposes, and the step that follows a successful install shows no password
    /// field to recycle it.
    /// </summary>
    public event EventHandler? PasswordCleared;

    private void ClearPassword()
    {
        AdminPassword = string.Empty;
        PasswordCleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The organization fallback is only offered once the address has
    /// actually been tested and the server did not answer.</summary>
    public bool ShowLocalFallback => ConnectionTested && !ConnectionOk;

    /// <summary>The server's organizations when a code is needed.</summary>
    public ObservableCollection<OrganizationChoice> Organizations { get; }

    [RelayCommand]
    private async Task PickBusinessIcon()
    {
        HasError = false;

        var path = await _filePicker.PickFileToOpenAsync(_loc.Get("Str_Settings_BusinessIcon_FileFilter"));
        if (path is null)
        {
            return;
        }

        byte[]? png;
        try
        {
            await using var stream = File.OpenRead(path);
            png = await _businessIcon.PrepareAsync(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            png = null;
        }

        if (png is null)
        {
            ShowError("Str_Settings_BusinessIcon_Invalid");
            return;
        }

        _businessIconPng = png;
        BusinessIconPreview = _imageEncoder.Decode(png, 256);
        HasBusinessIcon = BusinessIconPreview is not null;
    }

    [RelayCommand]
    private void ConfirmInstanceName()
    {
        HasError = false;
        var name = InstanceNameInput.Trim();
        if (name.Length == 0)
        {
            ShowError("Str_Install_InstanceNameRequired");
            return;
        }
        if (_instances.NameIsTaken(name, true))
        {
            ShowError("Str_Install_InstanceNameTaken");
            return;
        }

        _instances.RenameCurrent(name);
        if (string.IsNullOrWhiteSpace(OrganizationName))
        {
            OrganizationName = name;
        }

        Step = InstallWizardStep.Local;
    }

    [ObservableProperty]
    private InstallWizardStep _step;

    [ObservableProperty]
    private string _instanceNameInput;

    [ObservableProperty]
    private string _organizationName;

    [ObservableProperty]
    private string _adminName;

    [ObservableProperty]
    private string _adminEmail;

    [ObservableProperty]
    private string _serverUrl;

    [ObservableProperty]
    private string _connectionStatus;

    [ObservableProperty]
    private bool _connectionOk;

    [ObservableProperty]
    private bool _connectionTested;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _progressMessage;

    [ObservableProperty]
    private bool _hasUnfinishedJoin;

    /// <summary>The organization the administrator chose, when the server asked for one.</summary>
    private string? _chosenOrganizationCode;

    private byte[]? _businessIconPng;

    /// <summary>The chosen icon, decoded for the wizard's preview.</summary>
    [ObservableProperty]
    private object? _businessIconPreview;

    [ObservableProperty]
    private bool _hasBusinessIcon;

    /// <summary>The id the new organization will carry, once it has been minted.</summary>
    private Guid? _organizationId;

    /// <summary>
    /// The organization whose request code is on the activation screen — the one
    /// a license involved in <em>this</em> step belongs to.
    /// </summary>
    private Guid _activationOrganizationId;

    /// <summary>
    /// Whether the pending continuation has anything to lose to the single-machine
    /// ceiling.
    /// </summary>
    private bool _activationNeedsMultiDevice;

    /// <summary>Where to return once a license has been entered.</summary>
    private InstallWizardStep _stepBeforeActivation;

    /// <summary>What to run once the current organization is licensed.</summary>
    private Func<Task>? _afterActivation;

    [ObservableProperty]
    private string _requestCode;

    [ObservableProperty]
    private int _downloadedEvents;

    [ObservableProperty]
    private string _activationOrganizationName;

    [ObservableProperty]
    private string _licenseInput;

    [ObservableProperty]
    private string _recoveryCode;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueAfterRecoveryCodeCommand))]
    private bool _recoveryCodeSaved;

    partial void OnConnectionOkChanged(bool value) => OnPropertyChanged(nameof(ShowLocalFallback));
    partial void OnConnectionTestedChanged(bool value) => OnPropertyChanged(nameof(ShowLocalFallback));

    partial void OnActivationOrganizationNameChanged(string value) =>
        OnPropertyChanged(nameof(HasActivationOrganizationName));

    /// <summary>The organization named on the activation screen, if it was named.</summary>
    public bool HasActivationOrganizationName => ActivationOrganizationName.Length > 0;

    /// <summary>
    /// The id the new organization will carry — the same one used to ask a server
    /// and, now, the one the local organization is provisioned under, so its
    /// license's organization code is already right.
    /// </summary>
    private Guid MintedOrganizationId()
    {
        if (_organizationId is null)
        {
            _organizationId = _licenseState.StoredOrganizationId ?? Guid.NewGuid();
            return _organizationId.Value;
        }

        return _organizationId.Value;
    }

    /// <summary>
    /// Runs <paramref name="next"/> once <paramref name="organizationId"/> holds a
    /// license that covers it, asking for one first if it does not.
    /// </summary>
    private async Task WithLicenseAsync(
        Guid organizationId,
        string? organizationName,
        bool needsMultiDevice,
        Func<Task> next)
    {
        if (_licenseState.CoversOrganization(organizationId)
            && (!needsMultiDevice || HoldsMultiDevice()))
        {
            await next();
            return;
        }

        BeginActivation(organizationId, organizationName, needsMultiDevice, next);
    }

    private bool HoldsMultiDevice() =>
        Licensing.GrantSet.FromToken(_licenseState.Current.Token).IsEnabled("multi_device");

    private void BeginActivation(
        Guid organizationId,
        string? organizationName,
        bool needsMultiDevice,
        Func<Task> next)
    {
        HasError = false;

        _activationOrganizationId = organizationId;
        _activationNeedsMultiDevice = needsMultiDevice;
        _afterActivation = next;
        _stepBeforeActivation = Step;

        ActivationOrganizationName = organizationName ?? string.Empty;
        RequestCode = Licensing.LicenseRequestCode.Encode(organizationId, _fingerprint.Generate().Components);
        LicenseInput = string.Empty;

        Step = InstallWizardStep.Activation;
    }

    [RelayCommand]
    private void CopyRequestCode() => _applicationHost?.CopyToClipboard(RequestCode);

    [RelayCommand]
    private void BackFromActivation()
    {
        HasError = false;
        Step = _stepBeforeActivation;
    }

    [RelayCommand]
    private async Task ActivateLicense()
    {
        HasError = false;
        var text = LicenseInput.Trim();
        if (text.Length == 0)
        {
            ShowError("Str_License_InputRequired");
            return;
        }

        var result = _licenseState.Activate(text, _activationOrganizationId);
        if (!result.IsValid)
        {
            ErrorMessage = string.IsNullOrWhiteSpace(result.Message)
                ? _loc.Get("Str_License_ActivationFailed")
                : result.Message!;
            HasError = true;
            return;
        }

        if (_activationNeedsMultiDevice
            && !Licensing.GrantSet.FromToken(result.Token).IsEnabled("multi_device"))
        {
            ShowError("Str_Install_NeedsMultiDevice");
            return;
        }

        Step = _stepBeforeActivation;
        LicenseInput = string.Empty;

        var next = _afterActivation;
        _afterActivation = null;

        IsBusy = true;
        try
        {
            if (next is not null)
            {
                await next();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SelectLocal()
    {
        HasError = false;

        // An installation that already has a name skips the naming step.
        Step = string.IsNullOrWhiteSpace(_instances.Current.Name)
            ? InstallWizardStep.InstanceName
            : InstallWizardStep.Local;
    }

    [RelayCommand]
    private void SelectConnected()
    {
        HasError = false;
        HasUnfinishedJoin = _connection.HasUnfinishedJoin;
        if (HasUnfinishedJoin)
        {
            ServerUrl = _connection.ServerUrl ?? ServerUrl;
        }

        Step = InstallWizardStep.Connected;
    }

    [RelayCommand]
    private void Back()
    {
        HasError = false;
        ClearPassword();
        _chosenOrganizationCode = null;

        Step = Step switch
        {
            InstallWizardStep.Local => string.IsNullOrWhiteSpace(_instances.Current.Name)
                ? InstallWizardStep.InstanceName
                : InstallWizardStep.ChooseMode,
            InstallWizardStep.ChooseOrganization => InstallWizardStep.Connected,
            _ => InstallWizardStep.ChooseMode,
        };
    }

    /// <summary>Validates the new-organization + Owner fields, naming the problem.</summary>
    private bool ValidateNewOrganization()
    {
        if (string.IsNullOrWhiteSpace(OrganizationName))
        {
            ShowError("Str_Install_OrgNameRequired");
            return false;
        }
        if (string.IsNullOrWhiteSpace(AdminName))
        {
            ShowError("Str_Install_AdminNameRequired");
            return false;
        }
        if (string.IsNullOrWhiteSpace(AdminEmail))
        {
            ShowError("Str_Install_AdminEmailRequired");
            return false;
        }
        if (AdminPassword.Length < 6)
        {
            ShowError("Str_Users_PasswordTooShort");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Everything a brand-new installation leaves behind, committed as one unit.
    /// Returns the session it signed the administrator in to.
    /// </summary>
    private async Task<StoredSession> ProvisionAsync()
    {
        var session = await _localInstall.ProvisionLocalAsync(
            OrganizationName.Trim(),
            AdminName.Trim(),
            AdminEmail.Trim(),
            AdminPassword,
            _businessIconPng,
            MintedOrganizationId());

        _session.SetSession(
            session.UserId, session.OrganizationId, session.DeviceId,
            session.UserName, session.UserEmail,
            session.PermissionKeys, session.AccessToken, session.RefreshToken);

        if (_businessIconPng is not null)
        {
            try
            {
                await _businessIcon.MaterializeAsync(session.OrganizationId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The stored copy is intact; the next view tries again.
            }
        }

        return session;
    }

    [RelayCommand]
    private async Task ConfirmLocal()
    {
        if (!ValidateNewOrganization())
        {
            return;
        }

        IsBusy = true;
        try
        {
            // No server, no dataset: the organization still needs a signed token
            // before the local install is allowed to exist.
            await WithLicenseAsync(MintedOrganizationId(), organizationName: null, needsMultiDevice: false, next: InstallLocalAsync);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task InstallLocalAsync()
    {
        IsBusy = true;
        try
        {
            var session = await ProvisionAsync();

            ClearPassword();
            var code = await IssueRecoveryCodeAsync(session.OrganizationId);
            if (code is not null)
            {
                // NO other navigation until the Owner confirms having saved the
                // code — it is shown exactly once.
                ShowRecoveryCode(code);
                return;
            }

            // No recovery code to show: nothing to await.
            _navigation.ShowShell();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The Owner's recovery code for the organization just provisioned, or null
    /// when there is no such code to issue.
    /// </summary>
    private async Task<string?> IssueRecoveryCodeAsync(Guid organizationId) =>
        _recovery is null
            ? null
            : await _recovery.IssueCodeAsync(organizationId);

    /// <summary>
    /// Parks the wizard on the code until the Owner confirms having kept it: the
    /// code exists only inside this process until then.
    /// </summary>
    public void ShowRecoveryCode(string code)
    {
        RecoveryCode = code;
        RecoveryCodeSaved = false;
        Step = InstallWizardStep.RecoveryCode;
    }

    [RelayCommand]
    private void CopyRecoveryCode() => _applicationHost?.CopyToClipboard(RecoveryCode);

    [RelayCommand(CanExecute = nameof(RecoveryCodeSaved))]
    private void ContinueAfterRecoveryCode()
    {
        RecoveryCode = string.Empty;
        _navigation.ShowShell();
    }

    [RelayCommand]
    private async Task TestConnection()
    {
        var url = ServerAddress.Normalize(ServerUrl);
        ConnectionStatus = string.Empty;
        ConnectionOk = false;
        ConnectionTested = false;

        if (string.IsNullOrWhiteSpace(ServerUrl))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var health = url is null
                ? ServerResult.Fail<ServerHealth>(ServerError.Unreachable)
                : await _serverClient.HealthAsync(url);

            ConnectionOk = health.Succeeded;
            ConnectionStatus = _loc.Get(health.Succeeded ? "Str_Install_ConnectionOk" : "Str_Install_ConnectionFailed");
        }
        finally
        {
            IsBusy = false;
            ConnectionTested = true;
        }
    }

    [RelayCommand]
    private async Task ConfirmConnected()
    {
        HasError = false;
        _chosenOrganizationCode = null;

        if (string.IsNullOrWhiteSpace(ServerUrl))
        {
            ShowError("Str_Install_ServerUrlRequired");
            return;
        }

        var url = ServerAddress.Normalize(ServerUrl);
        if (url is null)
        {
            ShowError("Str_Server_Error_Unreachable");
            return;
        }

        ServerUrl = url;
        await JoinOrganizationAsync(url);
    }

    /// <summary>One of possibly several organizations being chosen.</summary>
    [RelayCommand]
    private async Task ChooseOrganization(OrganizationChoice? choice)
    {
        if (choice is null || ServerAddress.Normalize(ServerUrl) is not { } url)
        {
            return;
        }

        HasError = false;
        _chosenOrganizationCode = choice.Code;
        await JoinOrganizationAsync(url);
    }

    private async Task JoinOrganizationAsync(string url)
    {
        // An unfinished join is not asked for credentials again.
        var resume = _connection.HasUnfinishedJoin;
        if (!resume)
        {
            if (string.IsNullOrWhiteSpace(AdminEmail))
            {
                ShowError("Str_Install_AdminEmailRequired");
                return;
            }
            if (AdminPassword.Length == 0)
            {
                ShowError("Str_Install_JoinPasswordRequired");
                return;
            }
        }

        IsBusy = true;
        try
        {
            if (!resume)
            {
                var deviceId = _connection.UnfinishedJoinDeviceId ?? Guid.NewGuid();

                var outcome = await _connection.JoinAsync(
                    url, _chosenOrganizationCode, AdminEmail.Trim(), AdminPassword, deviceId);

                // Asked for a machine licence: find out which organization would get
                // it, put that organization's request code on the screen, and come
                // back when a key has been entered. The same step
                // resumes the join, which the server then answers.
                if (outcome.Error == ServerError.LicenseRequired
                    && outcome.Detail?.OrganizationId is { } licensedOrganization)
                {
                    BeginActivation(licensedOrganization, outcome.Detail.OrganizationName, needsMultiDevice: false,
                        next: () => JoinOrganizationAsync(url));
                    return;
                }

                // More than one organization serves this account: put the roster
                // on screen and come back once one is chosen.
                if (outcome.Error == ServerError.OrganizationRequired
                    && outcome.Detail?.Organizations is { Count: > 0 } choices)
                {
                    Organizations.Clear();
                    foreach (var choice in choices)
                    {
                        Organizations.Add(choice);
                    }

                    Step = InstallWizardStep.ChooseOrganization;
                    return;
                }

                // The earliest moment the wait is known: say so on the screen, in
                // the operator's own tongue, rather than showing a bare code.
                if (outcome.Error == ServerError.TooManyAttempts
                    && outcome.Detail?.RetryAfterSeconds is { } waitSeconds)
                {
                    var waitMinutes = Math.Max(1, (int)Math.Ceiling(waitSeconds / 60.0));
                    ErrorMessage = string.Format(
                        CultureInfo.CurrentCulture,
                        _loc.Get("Str_Install_TooManyAttempts"),
                        waitMinutes);
                    HasError = true;
                    return;
                }

                if (!outcome.Succeeded)
                {
                    if (Step == InstallWizardStep.ChooseOrganization)
                    {
                        // Back to the form, so the entry can be corrected and
                        // retried — the (locked) roster would otherwise trap it.
                        Step = InstallWizardStep.Connected;
                    }

                    ShowError(ServerErrorKeys.For(outcome.Error));
                    return;
                }

                // A successful join consumes the password: the Owner must never
                // be re-asked for it.
                ClearPassword();

                // Name this installation after the organization it holds. Only
                // when nothing has been named: the operator's own choice is never
                // overwritten.
                NameCleanInstanceAfter(outcome.OrganizationName);
            }

            ProgressMessage = _loc.Get("Str_Install_Downloading");
            DownloadedEvents = 0;

            var progress = new Progress<int>(n =>
            {
                DownloadedEvents = n;
                ProgressMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    _loc.Get("Str_Install_DownloadingCount"),
                    n);
            });

            var download = await Task.Run(() => _connection.DownloadAsync(progress));
            ProgressMessage = string.Empty;

            if (!download.Completed)
            {
                // Still joined (the credentials are already spent), but not usable:
                // there is nothing to log in to. Finish later before signing in.
                HasUnfinishedJoin = true;
                Step = InstallWizardStep.Connected;
                ShowError("Str_Install_DownloadIncomplete");
                return;
            }

            if (download.Users == 0)
            {
                HasUnfinishedJoin = true;
                Step = InstallWizardStep.Connected;
                ShowError("Str_Install_DownloadNoUsers");
                return;
            }

            // Read the license state again before signing in.
            _licenseState.Refresh();
            _navigation.ShowLogin();
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    /// <summary>
    /// Gives this installation its organization's name when the operator has
    /// not chosen one, falling back to the product name — and dodging
    /// a name another instance already owns, since the join should never fail
    /// because two organizations share a label.
    /// </summary>
    private void NameCleanInstanceAfter(string? organizationName)
    {
        if (!string.IsNullOrWhiteSpace(_instances.Current.Name))
        {
            return;
        }

        var candidate = string.IsNullOrWhiteSpace(organizationName) ? "Valdarex POS" : organizationName.Trim();
        var name = candidate;
        var suffix = 2;
        while (_instances.NameIsTaken(name, true))
        {
            name = string.Create(CultureInfo.InvariantCulture, $"{candidate} ({suffix})");
            suffix++;
        }

        _instances.RenameCurrent(name);
    }

    private void ShowError(string key)
    {
        ErrorMessage = _loc.Get(key);
        HasError = true;
    }
}
