using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Operator;

/// <summary>
/// A platform's whole operator console: where to reach the business's server, then one sign-in
/// (password, then authenticator code or saved recovery code), and the console that reach opens.
/// </summary>
public sealed partial class OperatorConsoleViewModel : ObservableObject
{
    private readonly Func<string, IOperatorApi> _apiFactory;
    private readonly ILocalizationService _loc;
    private IOperatorApi? _api;

    // Prefilled from the saved server connection when there is one.
    [ObservableProperty] private string _serverUrl;
    [ObservableProperty] private OperatorScreen _screen;
    [ObservableProperty] private string? _connectError;

    [ObservableProperty] private OperatorSignInViewModel _signIn;
    [ObservableProperty] private OperatorBusinessesViewModel _businesses;
    [ObservableProperty] private OperatorBusinessViewModel _business;
    [ObservableProperty] private OperatorAuditViewModel _audit;
    [ObservableProperty] private OperatorPlansViewModel _plans;
    [ObservableProperty] private OperatorLocalLicenseViewModel _localLicense;

    /// <summary>True once the operator has asked to sign in with a recovery code.</summary>
    [ObservableProperty] private bool _useRecoveryCode;

    // The URL and the api it was built against are kept together: a field edited after signing
    // in still shows on the next screen, but the session and the host stay on the server that
    // was signed into rather than silently moving under it.
    private Uri? _connectedTo;

    public OperatorConsoleViewModel(
        Func<string, IOperatorApi> apiFactory,
        ILocalizationService loc,
        ServerConnection? connection = null)
    {
        _apiFactory = apiFactory;
        _loc = loc;
        _serverUrl = connection?.ServerUrl ?? string.Empty;

        // An offline api as the starting point: the pages bind before any URL is typed, and
        // nothing reaches anywhere until one is accepted.
        var offline = new OfflineOperatorApi();
        SignIn = new OperatorSignInViewModel(offline, loc);
        Businesses = new OperatorBusinessesViewModel(offline, loc);
        Business = new OperatorBusinessViewModel(offline, loc);
        Audit = new OperatorAuditViewModel(offline, loc);
        Plans = new OperatorPlansViewModel(offline, loc);
        LocalLicense = new OperatorLocalLicenseViewModel(offline, loc);
    }

    public bool ShowPassword => Screen == OperatorScreen.SignIn && SignIn.Step == OperatorSignInStep.Password;
    public bool ShowCode => Screen == OperatorScreen.SignIn && SignIn.Step == OperatorSignInStep.Totp;
    public bool ShowEnrol => Screen == OperatorScreen.SignIn && SignIn.Step == OperatorSignInStep.Enrol;
    public bool ShowRecoveryCodes => Screen == OperatorScreen.SignIn && SignIn.Step == OperatorSignInStep.RecoveryCodes;

    public bool ShowBusinessList => Screen == OperatorScreen.Businesses;
    public bool ShowBusiness => Screen == OperatorScreen.Business;
    public bool ShowAudit => Screen == OperatorScreen.Audit;
    public bool ShowPlans => Screen == OperatorScreen.Plans;
    public bool ShowLocalLicense => Screen == OperatorScreen.LocalLicense;
    public bool IsSignedIn => Screen != OperatorScreen.SignIn;

    /// <summary>The app-code field is hidden in recovery mode.</summary>
    public bool ShowAppCodeField => !UseRecoveryCode;

    partial void OnScreenChanged(OperatorScreen value) => Refresh();

    partial void OnUseRecoveryCodeChanged(bool value) => OnPropertyChanged(nameof(ShowAppCodeField));

    private void Refresh()
    {
        OnPropertyChanged(nameof(ShowPassword));
        OnPropertyChanged(nameof(ShowCode));
        OnPropertyChanged(nameof(ShowEnrol));
        OnPropertyChanged(nameof(ShowRecoveryCodes));
        OnPropertyChanged(nameof(ShowBusinessList));
        OnPropertyChanged(nameof(ShowBusiness));
        OnPropertyChanged(nameof(ShowAudit));
        OnPropertyChanged(nameof(ShowPlans));
        OnPropertyChanged(nameof(ShowLocalLicense));
        OnPropertyChanged(nameof(IsSignedIn));
    }

    /// <summary>
    /// Whatever the operator typed, made into the base URL HttpClient needs:
    /// a scheme (https when none was given — an operator pasting a bare
    /// address means the real thing, not a downgrade), a trailing slash so
    /// relative operations land under it, and an absolute http(s) URL. Null
    /// when nothing usable came out — the caller tells them rather than
    /// constructing a client that fails with a confusing error later.
    /// </summary>
    public static Uri? ParseServerUrl(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0) return null;
        if (!trimmed.Contains("://", StringComparison.Ordinal))
            trimmed = "https://" + trimmed;
        return Uri.TryCreate(trimmed.TrimEnd('/') + "/", UriKind.Absolute, out var uri)
               && uri.Scheme is "http" or "https"
            ? uri
            : null;
    }

    [RelayCommand]
    private async Task SubmitPasswordAsync()
    {
        ConnectError = null;
        var uri = ParseServerUrl(ServerUrl);
        if (uri is null)
        {
            ConnectError = _loc.Get("Str_Operator_Mode_NeedsServer");
            return;
        }

        // Capture the password before the view model is replaced, so it carries over
        // to the new one and can be put back after a failed attempt.
        var password = SignIn.Password;

        if (_api is null || _connectedTo != uri)
        {
            _api = _apiFactory(uri.ToString());
            _connectedTo = uri;
            var email = SignIn.Email;
            SignIn = new OperatorSignInViewModel(_api, _loc) { Email = email, Password = password };
            SignIn.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(OperatorSignInViewModel.Step))
                    Refresh();
            };

            Businesses = new OperatorBusinessesViewModel(_api, _loc);
            Business = new OperatorBusinessViewModel(_api, _loc);
            Audit = new OperatorAuditViewModel(_api, _loc);
            Plans = new OperatorPlansViewModel(_api, _loc);
            LocalLicense = new OperatorLocalLicenseViewModel(_api, _loc);
        }

        await SignIn.SubmitPasswordAsync();

        if (SignIn.ErrorText is not null && SignIn.Step == OperatorSignInStep.Password)
        {
            SignIn.Password = password;

            // An unreachable server is reported against the server URL as well.
            if (_api is not null && SignIn.ErrorText == _loc.Get("Str_Operator_Error_Unreachable"))
                ConnectError = _loc.Get("Str_Operator_Mode_NeedsServer");
        }

        Refresh();
    }

    [RelayCommand]
    private async Task SubmitCodeAsync()
    {
        await SignIn.SubmitCodeAsync(UseRecoveryCode);
        if (SignIn.Step == OperatorSignInStep.Done)
            await ShowBusinessesAsync();
        Refresh();
    }

    [RelayCommand]
    private void ToggleRecoveryCode() => UseRecoveryCode = !UseRecoveryCode;

    /// <summary>The operator has put their codes somewhere durable — the sign-in that
    /// produced them is done, and the console they'd have opened is here to be seen.</summary>
    [RelayCommand]
    private async Task AcknowledgeRecoveryCodesAsync()
    {
        SignIn.AcknowledgeRecoveryCodes();
        await ShowBusinessesAsync();
    }

    [RelayCommand]
    private async Task ShowBusinessesAsync()
    {
        Screen = OperatorScreen.Businesses;
        await Businesses.LoadAsync();
        CheckSession(Businesses);
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        Businesses.Page = 1;
        await Businesses.LoadAsync();
        CheckSession(Businesses);
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (Businesses.Page <= 1)
            return;
        Businesses.Page--;
        await Businesses.LoadAsync();
        CheckSession(Businesses);
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (Businesses.Page >= Businesses.PageCount)
            return;
        Businesses.Page++;
        await Businesses.LoadAsync();
        CheckSession(Businesses);
    }

    [RelayCommand]
    private async Task OpenBusinessAsync(OrganizationSummaryDto? summary)
    {
        if (summary is null)
            return;
        Screen = OperatorScreen.Business;
        await Business.LoadAsync(summary.Id);
        CheckSession(Business);
    }

    [RelayCommand]
    private async Task SuspendAsync()
    {
        await Business.SuspendAsync();
        CheckSession(Business);
    }

    [RelayCommand]
    private async Task ReactivateAsync()
    {
        await Business.ReactivateAsync();
        CheckSession(Business);
    }

    [RelayCommand]
    private async Task RevokeDeviceAsync(DeviceDto? device)
    {
        if (device is null)
            return;
        await Business.RevokeDeviceAsync(device.Id);
        CheckSession(Business);
    }

    [RelayCommand]
    private async Task CreateBusinessUserAsync()
    {
        await Business.CreateUserFromFormAsync();
        CheckSession(Business);
    }

    [RelayCommand]
    private async Task RestoreAdministratorAsync()
    {
        await Business.RestoreAdministratorFromFormAsync();
        CheckSession(Business);
    }

    [RelayCommand]
    private async Task ShowAuditAsync()
    {
        Screen = OperatorScreen.Audit;
        await Audit.LoadAsync();
        CheckSession(Audit);
    }

    [RelayCommand]
    private async Task IssueLicenseAsync()
    {
        await Business.IssueFromFormAsync();
        CheckSession(Business);
    }

    [RelayCommand]
    private async Task ShowPlansAsync()
    {
        Screen = OperatorScreen.Plans;
        await Plans.LoadAsync();
        CheckSession(Plans);
    }

    [RelayCommand]
    private async Task SavePlanAsync()
    {
        await Plans.SaveFromFormAsync();
        CheckSession(Plans);
    }

    [RelayCommand]
    private void EditPlan(PlanDto? plan) => Plans.Edit(plan);

    [RelayCommand]
    private async Task DeletePlanAsync(PlanDto? plan)
    {
        if (plan is null)
            return;
        await Plans.DeleteAsync(plan.Id);
        CheckSession(Plans);
    }

    [RelayCommand]
    private async Task ShowLocalLicenseAsync()
    {
        Screen = OperatorScreen.LocalLicense;
        await LocalLicense.LoadAsync();
        CheckSession(LocalLicense);
    }

    [RelayCommand]
    private async Task IssueLocalLicenseAsync()
    {
        await LocalLicense.IssueFromFormAsync();
        CheckSession(LocalLicense);
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (_api is not null)
            await _api.SignOutAsync();

        SignIn = new OperatorSignInViewModel(_api ?? new OfflineOperatorApi(), _loc)
        {
            Email = SignIn.Email,
        };
        SignIn.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OperatorSignInViewModel.Step))
                Refresh();
        };
        Screen = OperatorScreen.SignIn;
        Refresh();
    }

    /// <summary>
    /// A call that found its session gone sends the console back to sign-in,
    /// with the reason shown, rather than leaving the operator facing an error
    /// they never asked for.
    /// </summary>
    private void CheckSession(OperatorViewModelBase vm)
    {
        if (!vm.SessionExpired)
            return;
        var explanation = vm.ErrorText;
        SignIn = new OperatorSignInViewModel(_api ?? new OfflineOperatorApi(), _loc)
        {
            Email = SignIn.Email,
        };
        SignIn.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OperatorSignInViewModel.Step))
                Refresh();
        };
        ConnectError = explanation;
        Screen = OperatorScreen.SignIn;
        Refresh();
    }
}
