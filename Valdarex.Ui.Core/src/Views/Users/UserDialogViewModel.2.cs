using System.Collections.ObjectModel;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Users;

public partial class UserDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private User? _existing;
    private Guid _organizationId;
    private Func<string, Task<bool>> _isEmailUniqueAsync = _ => Task.FromResult(true);

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _jobTitle = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _removePinRequested;
    private Guid? _currentUserId;

    public UserDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
    }

    public event Action<bool>? RequestClose;
    public ObservableCollection<RoleCheckRow> Roles { get; } = new();

    /// True - tryb edycji.
    public bool IsEdit => _existing != null;
    public bool CanRemovePin => _existing?.PinHash != null && !RemovePinRequested;
    public string PinStatus => _loc.Get(RemovePinRequested ? "Str_Users_PinWillRemove"
        : _existing?.PinHash != null ? "Str_Users_PinHas" : "Str_Users_PinNone");

    [RelayCommand]
    private void RemovePin() => RemovePinRequested = true;

    partial void OnRemovePinRequestedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRemovePin));
        OnPropertyChanged(nameof(PinStatus));
    }

    /// Hint over the per-user "must change password" flag. Shown for a new account and when
    /// editing someone other than the current user - prompting your own password is pointless.
    public bool ShowMustChangeHint
        => _existing == null || _existing.Id != _currentUserId;

    /// Wynik edytowanego/nowego użytkownika; przypisany po potwierdzeniu.
    public User? Result { get; private set; }

    /// Podane hasło (tylko przy nowym/zmienionym).
    public string? NewPassword { get; private set; }

    /// <summary>Inicjalizuje dialog; dla edycji przekaż istniejącego użytkownika.</summary>
    public void Initialize(Guid organizationId, User? existing, IReadOnlyList<Role> allRoles,
        Func<string, Task<bool>> isEmailUniqueAsync, Guid? currentUserId = null)
    {
        _currentUserId         = currentUserId;
        _organizationId        = organizationId;
        _existing              = existing;
        _isEmailUniqueAsync    = isEmailUniqueAsync;

        Name = existing?.Name ?? string.Empty;
        Email = existing?.Email ?? string.Empty;
        JobTitle = existing?.JobTitle ?? string.Empty;
        // Password always starts blank: when editing it stays blank unless the user actively
        // types a new one, so saving an edit without touching the password field keeps the
        // stored credential. On a new user it is simply left empty.
        Password = string.Empty;
        // The PIN is never loaded into the dialog; only an explicit "remove PIN" request
        // clears it on save - a blank Password alone does not.
        RemovePinRequested = false;
        OnPropertyChanged(nameof(CanRemovePin));
        OnPropertyChanged(nameof(PinStatus));

        var assigned = existing?.UserRoles.Select(ur => ur.RoleId).ToHashSet() ?? new HashSet<Guid>();
        Roles.Clear();
        foreach (var role in allRoles)
            Roles.Add(new RoleCheckRow(role, assigned.Contains(role.Id), _loc));

        OnPropertyChanged(nameof(IsEdit));
        OnPropertyChanged(nameof(ShowMustChangeHint));

        _snapshot = CurrentSnapshot();
    }

    private (string, string, string, int, string, bool)? _snapshot;

    private (string, string, string, int, string, bool) CurrentSnapshot()
        => (Name, Email, JobTitle, Password.Length,
            string.Join(',', Roles.Where(r => r.IsChecked).Select(r => r.Role.Id).Order()),
            RemovePinRequested);

    /// True when the form differs from what <see cref="Initialize"/> loaded.
    public bool HasUnsavedChanges
        => _snapshot is { } snapshot && !snapshot.Equals(CurrentSnapshot());

    [RelayCommand]
    private async Task Confirm()
    {
        var validationError = UserRules.Check(Name, Email, Password, IsEdit,
            Roles.Count(r => r.IsChecked));
        if (validationError != UserRuleError.None)
        {
            ShowError(UserRules.MessageKey(validationError));
            return;
        }

        var newEmail = Email.Trim();
        if (!string.Equals(newEmail, _existing?.Email, StringComparison.OrdinalIgnoreCase))
        {
            IsSaving = true;
            try
            {
                if (!await _isEmailUniqueAsync(newEmail)) { ShowError("Str_Users_EmailDuplicate"); return; }
            }
            finally { IsSaving = false; }
        }

        Result = _existing ?? new User { OrganizationId = _organizationId };
        Result.Name = Name.Trim();
        Result.Email = newEmail;
        Result.JobTitle = string.IsNullOrWhiteSpace(JobTitle) ? null : JobTitle.Trim();

        NewPassword = Password.Length > 0 ? Password : null;

        if (RemovePinRequested)
        {
            Result.PinHash = null;
            Result.PinLength = null;
        }

        Result.UserRoles.Clear();
        foreach (var row in Roles.Where(r => r.IsChecked))
            Result.UserRoles.Add(new() { UserId = Result.Id, RoleId = row.Role.Id });

        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    private void ShowError(string key) { ErrorMessage = _loc.Get(key); HasError = true; }
}
