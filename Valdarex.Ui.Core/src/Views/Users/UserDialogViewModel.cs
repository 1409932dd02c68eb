/*
 * Drives the create/edit user dialog. Initialize must run first: it loads the fields, the PIN
 * state and one checklist row per role, then records a snapshot that HasUnsavedChanges compares
 * against. Confirm validates with UserRules and checks that the email is unique. It then writes
 * trimmed values onto the existing user or a new one and brings its UserRoles in line with the
 * ticked rows. Confirm raises RequestClose with true on success, and Cancel raises it with false.
 */
using System.Collections.ObjectModel;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Users;

/// <summary>
/// ViewModel del diálogo de usuario (crear / editar). El code-behind es una
/// cáscara fina; el diffing del <see cref="Result"/> vive aquí.
/// </summary>
public partial class UserDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService   _loc;
    private User?                           _existing;
    private Guid                            _organizationId;
    /// <summary>
    /// Until Initialize supplies the real predicate, every email counts as unique.
    /// </summary>
    private Func<string, Task<bool>>        _isEmailUniqueAsync = _ => Task.FromResult(true);
    private Guid?                            _currentUserId; // el propio usuario queda exento del aviso MustChangePassword
    /// <summary>
    /// The snapshot holds only the password length, not its text, and the ticked role ids as one
    /// sorted string, so ticking order doesn't matter. It stays null until Initialize runs, so
    /// HasUnsavedChanges is false before then.
    /// </summary>
    private (string Name, string Email, string JobTitle, int PasswordLength, string Roles, bool RemovePin)? _snapshot;

    [ObservableProperty] private string _name         = string.Empty;
    [ObservableProperty] private string _email        = string.Empty;
    [ObservableProperty] private string _jobTitle     = string.Empty;
    [ObservableProperty] private string _password     = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool   _hasError;
    [ObservableProperty] private bool   _isSaving;
    [ObservableProperty] private bool   _removePinRequested;

    public UserDialogViewModel(ILocalizationService loc) => _loc = loc;

    public event Action<bool>? RequestClose;

    /// <summary>Checklist de todos los roles con estado inicial.</summary>
    public ObservableCollection<RoleCheckRow> Roles { get; } = [];

    /// <summary>True si está editando un usuario existente.</summary>
    public bool IsEdit => _existing is not null;

    // ── Estado del PIN (solo relevante al editar) ────────────────────────
    public bool CanRemovePin => _existing?.PinHash is not null && !RemovePinRequested;
    /// <summary>
    /// A pending removal takes precedence over the stored PIN, so the status reads "will remove"
    /// even while PinHash is still set.
    /// </summary>
    public string PinStatus =>
        _loc.Get(RemovePinRequested ? "Str_Users_PinWillRemove"
               : _existing?.PinHash is not null ? "Str_Users_PinHas"
               : "Str_Users_PinNone");

    /// <summary>
    /// CanRemovePin and PinStatus have no backing fields, so their change notifications are raised
    /// here by hand.
    /// </summary>
    partial void OnRemovePinRequestedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRemovePin));
        OnPropertyChanged(nameof(PinStatus));
    }

    [RelayCommand]
    private void RemovePin() => RemovePinRequested = true;

    /// <summary>True salvo que el usuario se esté editando a sí mismo (u otro nuevo).</summary>
    public bool ShowMustChangeHint => _existing is null || _existing.Id != _currentUserId;

    /// <summary>Usuario resultante (nuevo o el mismo en memoria con datos actualizados). Null si canceló.</summary>
    public User? Result { get; private set; }

    /// <summary>
    /// Contraseña en texto plano a aplicar; el hash nunca se calcula aquí.
    /// Null = se conserva la actual.
    /// </summary>
    public string? NewPassword { get; private set; }

    /// <summary>Prepara el diálogo con los datos del usuario (o <c>null</c> para nuevo).</summary>
    public void Initialize(Guid organizationId, User? existing, IReadOnlyList<Role> allRoles, Func<string, Task<bool>> isEmailUniqueAsync, Guid? currentUserId = null)
    {
        _currentUserId    = currentUserId;
        _organizationId   = organizationId;
        _existing         = existing;
        _isEmailUniqueAsync = isEmailUniqueAsync;
        Name              = existing?.Name      ?? string.Empty;
        Email             = existing?.Email     ?? string.Empty;
        // ?? string.Empty: el TextBox nunca debe recibir null.
        JobTitle          = existing?.JobTitle  ?? string.Empty;
        Password          = string.Empty;   // no se muestra el hash; vacío = conservar
        // Resetting matters when the view model is reused, or a pending removal from an earlier
        // user would carry over.
        RemovePinRequested = false;
        // These are raised explicitly because _existing changed, but RemovePinRequested may
        // already have been false and then raises nothing.
        OnPropertyChanged(nameof(CanRemovePin));
        OnPropertyChanged(nameof(PinStatus));

        // Un HashSet da búsquedas O(1) en cada check al abrir el diálogo.
        HashSet<Guid> ticked = existing?.UserRoles.Select(ur => ur.RoleId).ToHashSet()
                               ?? [];

        // Clearing first keeps a repeated Initialize from duplicating rows, and rows follow the
        // order of allRoles.
        Roles.Clear();
        foreach (var r in allRoles)
            Roles.Add(new RoleCheckRow(r, ticked.Contains(r.Id), _loc));

        OnPropertyChanged(nameof(IsEdit));
        OnPropertyChanged(nameof(ShowMustChangeHint));
        // The snapshot is taken last, after the rows exist, so its roles string reflects the
        // initial ticks.
        _snapshot = CurrentSnapshot();
    }

    /// <summary>
    /// Role ids are sorted before joining, so ticking B and then A gives the same string as A then
    /// B. With the password empty at open, any typed password changes PasswordLength.
    /// </summary>
    private (string Name, string Email, string JobTitle, int PasswordLength, string Roles, bool RemovePin) CurrentSnapshot() =>
        (Name, Email, JobTitle, Password.Length,
         string.Join(',', Roles.Where(r => r.IsChecked).Select(r => r.Role.Id).Order()),
         RemovePinRequested);

    /// <summary>True si algún campo del diálogo cambió respecto de al abrirse.</summary>
    public bool HasUnsavedChanges =>
        _snapshot is { } s && !s.Equals(CurrentSnapshot());

    [RelayCommand]
    private async Task Confirm()
    {
        // Reglas puras en UserRules.
        UserRuleError rule = UserRules.Check(Name, Email, Password, IsEdit,
                               Roles.Count(r => r.IsChecked));
        // Returning here leaves Result and NewPassword untouched, and the dialog stays open
        // showing the message.
        if (rule is not UserRuleError.None)
        {
            ShowError(UserRules.MessageKey(rule));
            return;
        }

        string email = Email.Trim();
        bool emailChanged = !string.Equals(email, _existing?.Email,
                                           StringComparison.OrdinalIgnoreCase);
        if (emailChanged)
        {
            // IsSaving is true only while the uniqueness query is in flight; the finally resets it
            // on the early return and on exceptions.
            IsSaving = true;
            try
            {
                if (!await _isEmailUniqueAsync(email))
                {
                    ShowError(UserRules.MessageKey(UserRuleError.EmailTaken));
                    return;
                }
            }
            finally { IsSaving = false; }
        }

        // An existing user is modified in place, and only after every check has passed.
        Result = _existing ?? new User { OrganizationId = _organizationId };
        Result.Name     = Name.Trim();
        Result.Email    = email;
        // A job title that is blank or only whitespace is stored as null.
        Result.JobTitle = string.IsNullOrWhiteSpace(JobTitle) ? null : JobTitle.Trim();
        // An empty password keeps the current one; Check has already required at least 6
        // characters for any non-empty value.
        NewPassword     = Password.Length > 0 ? Password : null;
        // The PIN is cleared only on an explicit request; otherwise PinHash and PinLength are left
        // as they are.
        if (RemovePinRequested)
        {
            Result.PinHash   = null;
            Result.PinLength = null;  // se borra el marcador de longitud al quitar el PIN
        }

        // Sincroniza UserRoles: quita los desmarcados, añade los marcados nuevos
        var ticked = Roles.Where(r => r.IsChecked).Select(r => r.Role.Id).ToHashSet();
        // ToList copies the unticked entries first, because removing items while enumerating the
        // same collection would throw.
        foreach (var ur in Result.UserRoles.Where(ur => !ticked.Contains(ur.RoleId)).ToList())
            Result.UserRoles.Remove(ur);
        // Only ids with no existing link are added, so links to roles that stay ticked are kept as
        // they are.
        foreach (var id in ticked.Where(id => Result.UserRoles.All(ur => ur.RoleId != id)))
            Result.UserRoles.Add(new UserRole { UserId = Result.Id, RoleId = id });

        // RequestClose(true) is raised only after Result, NewPassword and the roles are fully
        // updated.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    private void ShowError(string key)
    {
        // The key is translated through the localization service, and HasError flags the view to
        // show the message.
        ErrorMessage = _loc.Get(key);
        HasError     = true;
    }
}
