using System.Reflection;
using System.Globalization;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Updates;
using Valdarex.Ui.Core.Views.Account;

using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Instances;
using Valdarex.Ui.Core.Views.License;

namespace Valdarex.Ui.Core.Views.Login;

/// <summary>
/// Sign-in over the organization's local accounts. It verifies the account on the device, puts
/// the session together and enters the shell.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly LocalAuthService _localAuth;
    private readonly ISessionService _sessionService;
    private readonly LoginTargetResolver _targetResolver;
    private readonly INavigationService _navigation;
    private readonly IAuditLogger _auditLogger;
    private readonly LicenseViewModel _licenseViewModel;
    private readonly IDialogService _dialogService;
    private readonly ISettingsRepository _settingsRepo;
    private readonly ILocalizationService _loc;
    private readonly UserLanguagePreference _userLanguage;
    private readonly PasswordRecoveryService? _recovery;
    private readonly PasswordResetRequestStore? _resetRequests;
    private readonly PasswordChanger? _passwordChanger;
    private readonly IApplicationHost? _applicationHost;
    private readonly BusinessSwitcherViewModel? _businesses;
    private readonly IUpdateService? _updates;
    private readonly LocalTokenStore? _tokenStore;
    private string? _languagePickedHere;

    public LoginViewModel(
        LocalAuthService localAuth,
        ISessionService sessionService,
        LoginTargetResolver targetResolver,
        INavigationService navigation,
        IAuditLogger auditLogger,
        LicenseViewModel licenseViewModel,
        IDialogService dialogService,
        ISettingsRepository settingsRepo,
        ILocalizationService loc,
        UserLanguagePreference userLanguage,
        PasswordRecoveryService? recovery = null,
        PasswordResetRequestStore? resetRequests = null,
        PasswordChanger? passwordChanger = null,
        IApplicationHost? applicationHost = null,
        BusinessSwitcherViewModel? businesses = null,
        IUpdateService? updates = null,
        LocalTokenStore? tokenStore = null)
    {
        _localAuth = localAuth;
        _sessionService = sessionService;
        _targetResolver = targetResolver;
        _navigation = navigation;
        _auditLogger = auditLogger;
        _licenseViewModel = licenseViewModel;
        _dialogService = dialogService;
        _settingsRepo = settingsRepo;
        _loc = loc;
        _userLanguage = userLanguage;
        _recovery = recovery;
        _resetRequests = resetRequests;
        _passwordChanger = passwordChanger;
        _applicationHost = applicationHost;
        _businesses = businesses;
        _updates = updates;
        _tokenStore = tokenStore;
    }

    /// <summary>
    /// The footer line with the running build's own version (`Str_Login_Footer`), so it cannot
    /// go stale when the assembly version moves.
    /// </summary>
    public string FooterText => string.Format(
        CultureInfo.CurrentCulture,
        _loc.Get("Str_Login_Footer"),
        _updates?.CurrentVersion ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>The business switcher, when the device knows more than one; otherwise absent.</summary>
    public BusinessSwitcherViewModel? Businesses => _businesses;

    /// <summary>The organization's accounts. Empty when there is no local team yet.</summary>
    public ObservableCollection<LoginAccountOption> Accounts { get; } = [];

    /// <summary>
    /// How wide the picker grid is: as many tiles as there are accounts, up to three, so one account
    /// and three accounts form the same pretty little constellation instead of three empty cells.
    /// </summary>
    public int AccountColumns => Math.Min(Math.Max(Accounts.Count, 1), 3);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _username = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasError;

    private Valdarex.Ui.Core.Infrastructure.Auth.LoginTarget? _target;

    [ObservableProperty] private bool _showAccountPicker;
    // Off once the device has local accounts to pick from.
    [ObservableProperty] private bool _showClassicForm = true;
    [ObservableProperty] private string _businessName = string.Empty;

    [ObservableProperty] private bool _showPinPad;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinDots))]
    private string _pinEntry = string.Empty;

    [ObservableProperty] private string _pinError = string.Empty;
    [ObservableProperty] private bool _pinBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRecoveryPanel))]
    [NotifyPropertyChangedFor(nameof(ShowCardHeading))]
    [NotifyPropertyChangedFor(nameof(ShowRecoveryCodeForm))]
    [NotifyPropertyChangedFor(nameof(ShowRecoverySupportForm))]
    [NotifyPropertyChangedFor(nameof(ShowRecoveryMustChange))]
    [NotifyPropertyChangedFor(nameof(ShowRecoveryFields))]
    [NotifyPropertyChangedFor(nameof(ShowRecoveryPasswordFields))]
    [NotifyPropertyChangedFor(nameof(RecoveryTitle))]
    [NotifyPropertyChangedFor(nameof(RecoverySubtitle))]
    [NotifyPropertyChangedFor(nameof(ShowRecoveryEmail))]
    private LoginRecoveryStep _recoveryStep;

    [ObservableProperty] private string _recoveryEmail = string.Empty;
    [ObservableProperty] private string _recoveryCodeInput = string.Empty;
    [ObservableProperty] private string _supportToken = string.Empty;
    [ObservableProperty] private string _supportRequest = string.Empty;
    [ObservableProperty] private string _recoveryError = string.Empty;
    [ObservableProperty] private bool _recoveryBusy;

    private string _recoveryPassword = string.Empty;
    private string _recoveryConfirmation = string.Empty;

    // The roster account the recovery acts on; null when recovering by sign-in name.
    private Guid? _recoveryUserId;

    // Where Cancel leads back to.
    private bool _recoveryReturnsToPicker;

    // The session to enter once the required password change resolves.
    private LocalAuthResult? _mustChangeResult;

    private string _password = string.Empty;

    /// <summary>
    /// Prepares the screen: back to the classic form, then, when the device's organization has
    /// local accounts, the business name and the account picker.
    /// </summary>
    public async Task InitializeAsync()
    {
        Accounts.Clear();
        ShowAccountPicker = false;
        ShowClassicForm = true;
        RecoveryStep = LoginRecoveryStep.None;
        CancelPin();

        _target = await _targetResolver.ResolveAsync();
        if (_target is null)
        {
            return;
        }

        await LoadBusinessNameAsync(_target.OrganizationId);
        var users = await _localAuth.ListUsersAsync(_target.OrganizationId);
        if (users.Count == 0)
        {
            return;
        }

        foreach (var user in users)
        {
            var option = new LoginAccountOption(
                user.Id,
                user.Name,
                user.Email,
                RoleNames.Display(user.RoleLabel, user.RoleIsSystem, _loc),
                user.HasPin,
                user.PinLength);
            option.PinLocked = user.HasPin
                && await _localAuth.IsPinLockedAsync(_target.OrganizationId, _target.DeviceId, user.Id);
            Accounts.Add(option);
        }

        ShowAccountPicker = true;
        ShowClassicForm = false;
        OnPropertyChanged(nameof(CanUseAccountPicker));
        OnPropertyChanged(nameof(AccountColumns));
    }

    private async Task LoadBusinessNameAsync(Guid organizationId)
    {
        try
        {
            var row = await _settingsRepo.GetAsync(organizationId, "app", "business_name", SettingScope.Organization);
            BusinessName = row?.Payload ?? string.Empty;
        }
        catch (Exception)
        {
            // The name is only shown; sign-in works without it.
        }
    }

    public bool ShowRecoveryPanel => RecoveryStep != LoginRecoveryStep.None;

    /// <summary>The side heading sits next to the picker and the form; over a recovery panel it would
    /// only repeat a smaller title above bigger boxes, so it steps aside.</summary>
    public bool ShowCardHeading => RecoveryStep == LoginRecoveryStep.None;

    public bool ShowRecoveryCodeForm => RecoveryStep == LoginRecoveryStep.Code;
    public bool ShowRecoverySupportForm => RecoveryStep == LoginRecoveryStep.Support;
    public bool ShowRecoveryMustChange => RecoveryStep == LoginRecoveryStep.MustChange;

    public bool ShowRecoveryFields => RecoveryStep is LoginRecoveryStep.Code or LoginRecoveryStep.Support;
    public bool ShowRecoveryPasswordFields => RecoveryStep != LoginRecoveryStep.None;

    public string RecoveryTitle => _loc.Get(RecoveryStep switch
    {
        LoginRecoveryStep.Support => "Str_Recovery_SupportTitle",
        LoginRecoveryStep.MustChange => "Str_Login_MustChangeTitle",
        _ => "Str_Recovery_Title"
    });

    public string RecoverySubtitle => _loc.Get(RecoveryStep switch
    {
        LoginRecoveryStep.Support => "Str_Recovery_SupportSubtitle",
        LoginRecoveryStep.MustChange => "Str_Login_MustChangeSubtitle",
        _ => "Str_Recovery_Subtitle"
    });

    public string RecoveryPassword
    {
        private get => _recoveryPassword;
        set => _recoveryPassword = value;
    }

    public string RecoveryConfirmation
    {
        private get => _recoveryConfirmation;
        set => _recoveryConfirmation = value;
    }

    /// <summary>Shown when there is no selected account to name in the panel.</summary>
    public bool ShowRecoveryEmail =>
        ShowRecoveryFields && _recoveryUserId is null;

    /// <summary>Whether the recovery action is available at all on this deployment.</summary>
    public bool CanRecover => _recovery is not null;

    /// <summary>
    /// Starts recovery: for the picked account when the picker is showing, otherwise by sign-in name.
    /// </summary>
    [RelayCommand]
    private void StartRecovery()
    {
        if (_recovery is null)
        {
            return;
        }

        CancelPin();
        _recoveryReturnsToPicker = ShowAccountPicker;
        _recoveryUserId = ShowAccountPicker ? SelectedAccount?.UserId : null;
        RecoveryEmail = _recoveryUserId is null ? Username : string.Empty;
        ClearRecoverySecrets();
        ShowAccountPicker = false;
        ShowClassicForm = false;
        RecoveryStep = LoginRecoveryStep.Code;
    }

    [RelayCommand]
    private async Task ShowSupport()
    {
        if (_resetRequests is null)
        {
            return;
        }

        RecoveryError = string.Empty;
        _target ??= await _targetResolver.ResolveAsync();
        if (_target is null)
        {
            RecoveryError = _loc.Get("Str_Recovery_Invalid");
            return;
        }

        SupportRequest = await _resetRequests.GetOrCreateAsync(_target.OrganizationId, _target.DeviceId);
        SupportToken = string.Empty;
        RecoveryStep = LoginRecoveryStep.Support;
    }

    [RelayCommand]
    private void BackFromRecovery()
    {
        ClearRecoverySecrets();
        if (RecoveryStep == LoginRecoveryStep.Support)
        {
            // From support the owner can still type an actual code they have.
            RecoveryStep = LoginRecoveryStep.Code;
            return;
        }

        RecoveryStep = LoginRecoveryStep.None;
        ShowAccountPicker = _recoveryReturnsToPicker;
        ShowClassicForm = !_recoveryReturnsToPicker;
    }

    private void ClearRecoverySecrets()
    {
        RecoveryCodeInput = string.Empty;
        SupportToken = string.Empty;
        RecoveryError = string.Empty;
        _recoveryPassword = string.Empty;
        _recoveryConfirmation = string.Empty;
    }

    [RelayCommand]
    private async Task SubmitRecovery()
    {
        if (_recovery is null || RecoveryBusy || !ShowRecoveryFields)
        {
            return;
        }

        RecoveryBusy = true;
        RecoveryError = string.Empty;
        try
        {
            _target ??= await _targetResolver.ResolveAsync();
            if (_target is null)
            {
                RecoveryError = _loc.Get("Str_Recovery_Invalid");
                return;
            }

            var username = _recoveryUserId is null ? RecoveryEmail : null;
            var outcome = RecoveryStep == LoginRecoveryStep.Support
                ? await _recovery.ResetWithVendorTokenAsync(
                    _target.OrganizationId,
                    _target.DeviceId,
                    _recoveryUserId,
                    username,
                    SupportToken,
                    RecoveryPassword,
                    RecoveryConfirmation)
                : await _recovery.RecoverWithCodeAsync(
                    _target.OrganizationId,
                    _target.DeviceId,
                    _recoveryUserId,
                    username,
                    RecoveryCodeInput,
                    RecoveryPassword,
                    RecoveryConfirmation);

            if (!outcome.Succeeded)
            {
                RecoveryError = outcome.Status == RecoveryStatus.Locked
                    ? string.Format(
                        CultureInfo.CurrentCulture,
                        _loc.Get("Str_Recovery_LockedFor"),
                        (int)Math.Ceiling((outcome.LockedFor ?? TimeSpan.Zero).TotalMinutes))
                    : _loc.Get(PasswordRecoveryService.ErrorKey(outcome));
                return;
            }

            var result = outcome.UserId is { } userId
                ? await _localAuth.LoadResultAsync(_target.OrganizationId, _target.DeviceId, userId)
                : null;
            if (result is null)
            {
                RecoveryError = _loc.Get("Str_Recovery_Invalid");
                return;
            }

            ClearRecoverySecrets();
            RecoveryStep = LoginRecoveryStep.None;
            await CompleteSignInAsync(result);
        }
        finally
        {
            RecoveryBusy = false;
        }
    }

    [RelayCommand]
    private void CopyRecoveryText(string? which)
    {
        var text = which == "request" ? SupportRequest : string.Empty;
        if (!string.IsNullOrEmpty(text))
        {
            _applicationHost?.CopyToClipboard(text);
        }
    }

    /// <summary>Saves the replacement password and enters the shell.</summary>
    [RelayCommand]
    private async Task ChangeRequiredPassword()
    {
        if (_passwordChanger is null || _mustChangeResult is not { } result || RecoveryBusy)
        {
            return;
        }

        RecoveryBusy = true;
        RecoveryError = string.Empty;
        try
        {
            var outcome = await _passwordChanger.ChangeAfterResetAsync(result.UserId, RecoveryPassword, RecoveryConfirmation);
            if (outcome != PasswordChangeOutcome.Changed)
            {
                RecoveryError = _loc.Get(PasswordChanger.ErrorKey(outcome));
                return;
            }

            ClearRecoverySecrets();
            _mustChangeResult = null;
            RecoveryStep = LoginRecoveryStep.None;
            await FinishSignInAsync(result);
        }
        finally
        {
            RecoveryBusy = false;
        }
    }

    /// <summary>Drops the session and steps back to where sign-in started.</summary>
    [RelayCommand]
    private void CancelRequiredPassword()
    {
        _sessionService.ClearSession();
        _mustChangeResult = null;
        ClearRecoverySecrets();
        RecoveryStep = LoginRecoveryStep.None;
        ShowAccountPicker = _recoveryReturnsToPicker;
        ShowClassicForm = !_recoveryReturnsToPicker;
    }

    public string CurrentLanguage => _loc.CurrentLanguage;

    [RelayCommand]
    private void SetLanguage(string? languageCode)
    {
        _languagePickedHere = languageCode;
        _loc.SetLanguage(languageCode);
        OnPropertyChanged(nameof(CurrentLanguage));
    }

    /// <summary>Opens the operator console.</summary>
    [RelayCommand]
    private void OpenOperatorConsole()
    {
        _navigation.ShowOperatorConsole();
    }

    [RelayCommand]
    private void ActivateLicense()
    {
        _dialogService.ShowLicenseActivation(_licenseViewModel);
    }

    public string Password
    {
        private get => _password;
        set
        {
            _password = value;
            LoginCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task Login()
    {
        ErrorMessage = string.Empty;
        HasError = false;
        IsLoading = true;

        try
        {
            // Resolved again when InitializeAsync found no target.
            _target ??= await _targetResolver.ResolveAsync();
            if (_target is null)
            {
                ShowError("Str_Login_Error_Invalid");
                return;
            }

            await LoginLocalAsync(_target);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Verifies the sign-in name and password entirely on the device; a failed attempt is audited.
    /// </summary>
    private async Task LoginLocalAsync(Valdarex.Ui.Core.Infrastructure.Auth.LoginTarget target)
    {
        var result = await _localAuth.AuthenticateAsync(target.OrganizationId, target.DeviceId, Username, Password);
        if (result is null)
        {
            ShowError("Str_Login_Error_Invalid");
            await _auditLogger.LogSystemAsync(
                target.OrganizationId,
                target.DeviceId,
                null,
                "auth.login_failed",
                AuditCategory.Security,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_LoginFailed"), Username));
            return;
        }

        await CompleteSignInAsync(result);
    }

    /// <summary>
    /// Puts the session together and enters the shell: the one part of sign-in that is the same
    /// whether the person typed a password, keyed a PIN, recovered their password or had it reset
    /// remotely. When the reset marked the account for a change, the shell waits behind the
    /// required-change panel instead.
    /// </summary>
    private async Task CompleteSignInAsync(LocalAuthResult result)
    {
        _sessionService.SetSession(
            result.UserId,
            result.OrganizationId,
            result.DeviceId,
            result.UserName,
            result.UserEmail,
            result.PermissionKeys,
            string.Empty,
            string.Empty);
        _targetResolver.Remember(new Valdarex.Ui.Core.Infrastructure.Auth.LoginTarget(result.OrganizationId, result.DeviceId));

        if (result.MustChangePassword && _passwordChanger is not null)
        {
            _mustChangeResult = result;
            CancelPin();
            _recoveryReturnsToPicker = Accounts.Count > 0;
            ClearRecoverySecrets();
            ShowAccountPicker = false;
            ShowClassicForm = false;
            RecoveryStep = LoginRecoveryStep.MustChange;
            return;
        }

        await FinishSignInAsync(result);
    }

    private async Task FinishSignInAsync(LocalAuthResult result)
    {
        // Who is signed in, so a restart does not log them out (InstanceLocation.SessionPath).
        _tokenStore?.Save(new StoredSession
        {
            ExpiresAt = DateTime.MaxValue, UserId = result.UserId, OrganizationId = result.OrganizationId,
            DeviceId = result.DeviceId, UserName = result.UserName, UserEmail = result.UserEmail,
            PermissionKeys = result.PermissionKeys,
        });
        await ApplyUserLanguageAsync(result.OrganizationId, result.UserId);
        await ApplyBusinessNumberFormatAsync(result.OrganizationId);
        _navigation.ShowShell();
    }

    /// <summary>
    /// Applies the account's own language: the one it picked on this screen, which is then stored
    /// for it, or else the one it has chosen before.
    /// </summary>
    private async Task ApplyUserLanguageAsync(Guid organizationId, Guid userId)
    {
        try
        {
            if (_languagePickedHere is { } picked)
            {
                _languagePickedHere = null;
                await _userLanguage.SetAsync(organizationId, userId, picked);
                return;
            }

            var stored = await _userLanguage.GetAsync(organizationId, userId);
            if (stored is not null)
            {
                _loc.SetLanguage(stored);
            }
        }
        catch (Exception)
        {
            // Leave the language as it is; sign-in is what matters.
        }
    }

    /// <summary>Reads the business's number format into localization so the session formats with it.</summary>
    private async Task ApplyBusinessNumberFormatAsync(Guid organizationId)
    {
        try
        {
            var row = await _settingsRepo.GetAsync(organizationId, "app", "decimal_separator", SettingScope.Organization);
            _loc.SetDecimalSeparator(NumberFormatPreference.Parse(row?.Payload));
        }
        catch (Exception)
        {
            _loc.SetDecimalSeparator(DecimalSeparatorChoice.Auto);
        }
    }

    private void ShowError(string key)
    {
        ErrorMessage = _loc.Get(key);
        HasError = true;
    }

    private bool CanLogin() =>
        !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);

    /// <summary>The account whose tile is open for the password, if any.</summary>
    public LoginAccountOption? SelectedAccount => Accounts.FirstOrDefault(a => a.IsSelected);

    /// <summary>Whether the password entry should show at all: an account picked and the PIN not in play.</summary>
    public bool ShowPasswordEntry => SelectedAccount is not null && !ShowPinPad;

    // What the tile offers, kept apart from which field is on screen: with a PIN set,
    // PIN is the way in and the password is a link beside it.
    public bool ShowPinButton
    {
        get
        {
            var account = SelectedAccount;
            return account is not null && account.HasPin && !account.PinLocked && !ShowPinPad;
        }
    }

    public bool ShowPasswordButton => SelectedAccount is not null && ShowPinPad;

    public bool ShowForgotOnTile => CanRecover && ShowPasswordEntry;

    /// <summary>
    /// Selecting an account shows it as the person it is, with its PIN pad when one is set; the
    /// password is then the fallback rather than the thing to do.
    /// </summary>
    [RelayCommand]
    private void SelectAccount(LoginAccountOption account)
    {
        foreach (var entry in Accounts)
        {
            entry.IsSelected = ReferenceEquals(entry, account);
        }

        account.ErrorMessage = string.Empty;
        CancelPin();
        StartPin();
        RaiseSelectionChanged();
    }

    public bool HasSelectedAccount => SelectedAccount is not null;

    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedAccount));
        OnPropertyChanged(nameof(HasSelectedAccount));
        RaiseMethodChanged();
    }

    private void RaiseMethodChanged()
    {
        OnPropertyChanged(nameof(ShowPinButton));
        OnPropertyChanged(nameof(ShowPasswordEntry));
        OnPropertyChanged(nameof(ShowPasswordButton));
        OnPropertyChanged(nameof(ShowForgotOnTile));
    }

    partial void OnShowPinPadChanged(bool value) => RaiseMethodChanged();

    [RelayCommand]
    private async Task SignInWithAccount(LoginAccountOption account)
    {
        Username = account.Email;
        Password = account.Password;
        account.ErrorMessage = string.Empty;
        account.IsBusy = true;
        try
        {
            await Login();
            if (HasError)
            {
                account.ErrorMessage = ErrorMessage;
            }
        }
        finally
        {
            account.IsBusy = false;
        }
    }

    [RelayCommand]
    private void UseClassicForm()
    {
        CancelPin();
        ShowAccountPicker = false;
        ShowClassicForm = true;
    }

    public bool CanUseAccountPicker => Accounts.Count > 0;

    [RelayCommand]
    private void UseAccountPicker()
    {
        foreach (var account in Accounts)
        {
            account.IsSelected = false;
            account.Password = string.Empty;
            account.ErrorMessage = string.Empty;
        }

        ErrorMessage = string.Empty;
        HasError = false;
        CancelPin();
        ShowClassicForm = false;
        ShowAccountPicker = true;
        RaiseSelectionChanged();
    }

    // ------------------------------------------------------------------ PIN pad

    /// <summary>How many digits the selected account's PIN has; the pad asks for exactly that many.</summary>
    public int PinLength => SelectedAccount?.PinLength ?? 0;

    /// <summary>Which position of the pad is filled; the rest is the shape of the PIN to come.</summary>
    public IReadOnlyList<bool> PinDots
    {
        get
        {
            var filled = new List<bool>();
            filled.AddRange(Enumerable.Range(0, PinLength).Select(i => i < PinEntry.Length));
            return filled.AsReadOnly();
        }
    }

    [RelayCommand]
    private void StartPin()
    {
        var account = SelectedAccount;
        if (account is null || !account.HasPin || account.PinLocked)
        {
            return;
        }

        PinEntry = string.Empty;
        PinError = string.Empty;
        ShowPinPad = true;
        OnPropertyChanged(nameof(PinLength));
        OnPropertyChanged(nameof(PinDots));
    }

    [RelayCommand]
    private void CancelPin()
    {
        ShowPinPad = false;
        PinEntry = string.Empty;
        PinError = string.Empty;
    }

    [RelayCommand]
    private void PinBackspace()
    {
        if (PinBusy || PinEntry.Length == 0)
        {
            return;
        }

        PinEntry = PinEntry[..^1];
        PinError = string.Empty;
    }

    [RelayCommand]
    private async Task PinDigit(string? digit)
    {
        if (!ShowPinPad || PinBusy || SelectedAccount is not { HasPin: true, PinLocked: false } account)
        {
            return;
        }

        if (digit is not { Length: 1 } || !char.IsAsciiDigit(digit[0]))
        {
            return;
        }

        if (PinEntry.Length >= account.PinLength)
        {
            return;
        }

        PinError = string.Empty;
        PinEntry += digit;
        if (PinEntry.Length == account.PinLength)
        {
            await SubmitPinAsync(account);
        }
    }

    /// <summary>
    /// Verifies the PIN on the device. A failed attempt is audited; when it locks the PIN, the
    /// tile falls back to the password.
    /// </summary>
    private async Task SubmitPinAsync(LoginAccountOption account)
    {
        PinBusy = true;
        try
        {
            _target ??= await _targetResolver.ResolveAsync();
            if (_target is null)
            {
                PinError = _loc.Get("Str_Login_Error_Invalid");
                PinEntry = string.Empty;
                return;
            }

            _targetResolver.Remember(_target);

            var attempt = await _localAuth.AuthenticateWithPinAsync(
                _target.OrganizationId,
                _target.DeviceId,
                account.UserId,
                PinEntry);

            if (attempt.Result is { } result)
            {
                await CompleteSignInAsync(result);
                return;
            }

            if (attempt.Locked)
            {
                account.PinLocked = true;
                CancelPin();
                account.ErrorMessage = _loc.Get("Str_Pin_Locked");
                RaiseMethodChanged();
            }
            else
            {
                PinEntry = string.Empty;
                PinError = attempt.RemainingTries == 1
                    ? _loc.Get("Str_Pin_WrongLastTry")
                    : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Pin_WrongRemaining"), attempt.RemainingTries ?? 5);
            }

            await _auditLogger.LogSystemAsync(
                _target.OrganizationId,
                _target.DeviceId,
                null,
                "auth.login_failed",
                AuditCategory.Security,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_LoginFailed"), account.Email));
        }
        finally
        {
            PinBusy = false;
        }
    }
}
