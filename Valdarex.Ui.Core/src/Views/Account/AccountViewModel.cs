using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Account;

/// <summary>
/// The signed-in user's own account: language, display name, password, and — for POS users — the
/// quick-sign-in PIN. Everything here concerns the user themselves, with the current password
/// re-asked where the change is sensitive; the directors' manage-another-user flow stays in Users.
/// It reuses the same rules as Settings rather than copying them: <see cref="PasswordChanger"/> for
/// the change and <see cref="PinManager"/> for the PIN — one validation path, two screens.
/// </summary>
public partial class AccountViewModel : ObservableObject, IDialogViewModel
{
    private readonly PasswordChanger _passwordChanger;
    private readonly PinManager _pinManager;
    private readonly ILocalizationService _localization;
    private readonly ISessionService _session;
    private readonly UserLanguagePreference _languagePreference;
    private readonly UserProfileService _profile;
    private bool _loading;

    public AccountViewModel(
        PasswordChanger passwordChanger,
        PinManager pinManager,
        ILocalizationService loc,
        ISessionService session,
        UserLanguagePreference language,
        UserProfileService profile)
    {
        _passwordChanger = passwordChanger;
        _pinManager = pinManager;
        _localization = loc;
        _session = session;
        _languagePreference = language;
        _profile = profile;

        Languages = new[]
        {
            new LanguageOption("es", _localization.Get("Str_Settings_Language_Es")),
            new LanguageOption("en", _localization.Get("Str_Settings_Language_En")),
        };
        _selectedLanguage = _localization.CurrentLanguage;
        _fullName = string.Empty;
        _jobTitle = string.Empty;
        _currentPassword = string.Empty;
        _newPassword = string.Empty;
        _confirmPassword = string.Empty;
        _errorMessage = string.Empty;
        _statusMessage = string.Empty;
        _pinCurrentPassword = string.Empty;
        _newPin = string.Empty;
    }

    public IReadOnlyList<LanguageOption> Languages { get; }

    private async Task SaveLanguageAsync(string code)
    {
        ErrorMessage = string.Empty;
        await _languagePreference.SetAsync(_session.OrganizationId, _session.UserId, code);
        _localization.SetLanguage(code);
        StatusMessage = _localization.Get("Str_Account_LanguageSaved");
    }

    [ObservableProperty]
    private string _selectedLanguage;

    [ObservableProperty]
    private string _fullName;

    [ObservableProperty]
    private string _jobTitle;

    [ObservableProperty]
    private string _currentPassword;

    [ObservableProperty]
    private string _newPassword;

    [ObservableProperty]
    private string _confirmPassword;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private string _pinCurrentPassword;

    [ObservableProperty]
    private string _newPin;

    [ObservableProperty]
    private bool _hasPin;

    /// <summary>What the PIN row reads: whether quick sign-in currently works for this user.</summary>
    public string PinStatus => _localization.Get(HasPin ? "Str_Pin_StatusOn" : "Str_Pin_StatusOff");

    [RelayCommand]
    private async Task SaveProfile()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        if (!await _profile.SaveOwnAsync(FullName, JobTitle))
        {
            // The one inline rule is the name — everything else the user can't get wrong.
            ErrorMessage = _localization.Get("Str_Account_FullNameRequired");
            return;
        }

        StatusMessage = _localization.Get("Str_Account_ProfileSaved");
    }

    public event Action<bool>? RequestClose;

    /// <summary>
    /// Whether there is text in either security form that would be discarded on close. Language
    /// saves as you go, so only the forms carry anything to lose — and it's precisely when the
    /// user has *started* that a silent close would hurt.
    /// </summary>
    public bool HasUnsavedChanges =>
        CurrentPassword.Length > 0 || NewPassword.Length > 0 || ConfirmPassword.Length > 0
        || PinCurrentPassword.Length > 0 || NewPin.Length > 0;

    /// <summary>
    /// Reads on every open rather than reusing the values captured at login: the language preference
    /// can change on this very screen — so the dialog is cheap to rebuild, and that is the point.
    /// </summary>
    public async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var code = await _languagePreference.GetAsync(_session.OrganizationId, _session.UserId);
            SelectedLanguage = code ?? _localization.CurrentLanguage;
        }
        finally
        {
            _loading = false;
        }

        HasPin = await _pinManager.HasOwnPinAsync();

        // The profile straight off the store, never the cached session — because this is where it's
        // made editable: the signing user's job title has no other surface of its own.
        var user = await _profile.GetOwnAsync();
        if (user is not null)
        {
            FullName = user.Name;
            JobTitle = user.JobTitle ?? string.Empty;
        }
    }

    partial void OnSelectedLanguageChanged(string value)
    {
        if (_loading || string.IsNullOrEmpty(value))
            return;

        _ = SaveLanguageAsync(value);
    }

    partial void OnCurrentPasswordChanged(string value) => OnPropertyChanged(nameof(HasUnsavedChanges));
    partial void OnNewPasswordChanged(string value) => OnPropertyChanged(nameof(HasUnsavedChanges));
    partial void OnConfirmPasswordChanged(string value) => OnPropertyChanged(nameof(HasUnsavedChanges));
    partial void OnPinCurrentPasswordChanged(string value) => OnPropertyChanged(nameof(HasUnsavedChanges));
    partial void OnNewPinChanged(string value) => OnPropertyChanged(nameof(HasUnsavedChanges));
    partial void OnHasPinChanged(bool value) => OnPropertyChanged(nameof(PinStatus));

    [RelayCommand]
    private async Task ChangePassword()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // The current password does the authorizing here.
        var outcome = await _passwordChanger.ChangeAsync(CurrentPassword, NewPassword, ConfirmPassword);
        if (outcome != PasswordChangeOutcome.Changed)
        {
            ErrorMessage = _localization.Get(PasswordChanger.ErrorKey(outcome));
            return;
        }

        CurrentPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        StatusMessage = _localization.Get("Str_Settings_PasswordChanged");
    }

    [RelayCommand]
    private async Task SavePin()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        var outcome = await _pinManager.SetOwnAsync(PinCurrentPassword, NewPin);
        if (outcome != PinChangeOutcome.Saved)
        {
            ErrorMessage = _localization.Get(PinManager.ErrorKey(outcome));
            return;
        }

        PinCurrentPassword = string.Empty;
        NewPin = string.Empty;
        HasPin = true;
        StatusMessage = _localization.Get("Str_Pin_Saved");
    }

    [RelayCommand]
    private async Task RemovePin()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        var outcome = await _pinManager.RemoveOwnAsync(PinCurrentPassword);
        if (outcome != PinChangeOutcome.Saved)
        {
            ErrorMessage = _localization.Get(PinManager.ErrorKey(outcome));
            return;
        }

        PinCurrentPassword = string.Empty;
        NewPin = string.Empty;
        HasPin = false;
        StatusMessage = _localization.Get("Str_Pin_Removed");
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
