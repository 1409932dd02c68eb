/*
 * Asks for the current password, has PasswordRecoveryService issue a new recovery code, and then
 * shows that code until the user confirms it is saved. Generate either sets a localized error when
 * the service returns null, or clears the password and sets NewCode, which switches the view from
 * ShowAsk to ShowCode. Close reports true and is enabled only once Saved is set; Cancel always
 * reports false.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Users;

public partial class RecoveryCodeDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly PasswordRecoveryService _recovery;
    private readonly IApplicationHost _applicationHost;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private string _currentPassword;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAsk))]
    [NotifyPropertyChangedFor(nameof(ShowCode))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private string _newCode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyCanExecuteChangedFor(nameof(CloseCommand))]
    private bool _saved;

    public RecoveryCodeDialogViewModel(
        PasswordRecoveryService recovery,
        IApplicationHost applicationHost,
        ILocalizationService loc)
    {
        _recovery = recovery;
        _applicationHost = applicationHost;
        _loc = loc;

        _currentPassword = string.Empty;
        _errorMessage = string.Empty;
        _newCode = string.Empty;
    }

    public event System.Action<bool>? RequestClose;

    public bool ShowAsk => NewCode.Length == 0;
    public bool ShowCode => NewCode.Length > 0;

    /// <summary>
    /// The dialog counts as dirty when a code is on screen but not yet marked saved, or when a
    /// password has been typed; for example, right after a successful Generate, NewCode is
    /// non-empty and Saved is false, so this is true.
    /// </summary>
    public bool HasUnsavedChanges => (ShowCode && !Saved) || CurrentPassword.Length > 0;

    [RelayCommand]
    private async Task Generate()
    {
        ErrorMessage = string.Empty;
        var code = await _recovery.RegenerateAsync(CurrentPassword);
        // A null code means the password was rejected; the typed password is left in place so the
        // user can correct it.
        if (code is null)
        {
            ErrorMessage = _loc.Get("Str_Settings_CurrentPasswordIncorrect");
            return;
        }

        CurrentPassword = string.Empty;
        // Saved is reset so that a second regeneration needs a fresh confirmation before Close
        // becomes available again.
        Saved = false;
        NewCode = code;
    }

    [RelayCommand]
    private void Copy() => _applicationHost.CopyToClipboard(NewCode);

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>
    /// Enablement follows Saved, refreshed by the NotifyCanExecuteChangedFor on _saved.
    /// </summary>
    [RelayCommand(CanExecute = nameof(Saved))]
    private void Close() => RequestClose?.Invoke(true);
}
