/*
 * Backs a screen for managing an organization's users. It loads the user list sorted by the chosen
 * option and filtered by search text, shows recovery-code status, and runs commands to add, edit
 * or deactivate users, manage roles and issue a recovery code, all gated on the "users.manage"
 * permission. InitializeAsync must run first: it builds the sort options, enables sort-triggered
 * reloads, then loads the list before the recovery status. Each write goes to a repository, then
 * to the audit log, then drops the affected users' sessions (never the caller's), and then reloads
 * the list. A LastAdministratorException from save or delete becomes an informational dialog.
 */
using Valdarex.Auth.Entities;
using Valdarex.Auth.Abstractions;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Sync;
using Valdarex.Auth;

namespace Valdarex.Ui.Core.Views.Users;

public partial class UsersViewModel : ObservableObject
{
    private readonly IUserRepository _userRepo;
    private readonly IRoleRepository _roleRepo;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;
    private readonly PasswordRecoveryService _recovery;
    private readonly IApplicationHost _applicationHost;

    // Optional kick of the open sessions of changed or deactivated users; may be null.
    private readonly IUserSessionRevoker? _sessionRevoker;
    /// <summary>
    /// Every dependency except the session revoker is required; without a revoker, permission and
    /// user changes still save but no sessions are dropped.
    /// </summary>
    public UsersViewModel(IUserRepository userRepo, IRoleRepository roleRepo, IPasswordHasher passwordHasher, IDialogService dialogService, ISessionService session, IAuditLogger auditLogger, ILocalizationService loc, PasswordRecoveryService recovery, IApplicationHost applicationHost, IUserSessionRevoker? sessionRevoker = null)
    {
        this._userRepo = userRepo;
        this._roleRepo = roleRepo;
        this._passwordHasher = passwordHasher;
        this._dialogService = dialogService;
        this._session = session;
        this._auditLogger = auditLogger;
        this._loc = loc;
        this._recovery = recovery;
        this._applicationHost = applicationHost;
        this._sessionRevoker = sessionRevoker;

        // These backing fields start as empty strings so the generated non-nullable properties
        // never read as null before loading.
        this._searchText = string.Empty;
        Users = [];
        SortOptions = [];
        this._recoveryStatus = string.Empty;
    }

    public ObservableCollection<User> Users { get; }
    public ObservableCollection<SortOption> SortOptions { get; }

    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, this._loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SortChoices.AddBoth(SortOptions, this._loc, "updatedAt", "Str_Common_SortFieldLastAccess", SortKind.Date);
        SortChoices.AddBoth(SortOptions, this._loc, "email", "Str_Common_SortFieldEmail", SortKind.Text);

        // This is set while _initialized is still false, so OnSelectedSortChanged skips its reload
        // and the explicit LoadAsync below is the only initial load.
        SelectedSort = SortOptions[0];

        _initialized = true;
        await LoadAsync();

        // Recovery-code status loads after the list — never gates the Users list.
        await LoadRecoveryStatusAsync();
    }

    private async Task LoadRecoveryStatusAsync()
    {
        DateTime? issuedAt = await this._recovery.CodeIssuedAtAsync(this._session.OrganizationId);
        // RecoveryMissing is true exactly when no issue date comes back, and RecoveryStatus takes
        // the "off" text in that case.
        RecoveryMissing = issuedAt is null;

        // Format in the device's own time zone.
        RecoveryStatus = issuedAt is null
            ? this._loc.Get("Str_Settings_RecoveryCodeStatusOff")
            : string.Format(CultureInfo.CurrentCulture, this._loc.Get("Str_Settings_RecoveryCodeStatusOn"),
                issuedAt.Value.ToLocal().ToString("d", CultureInfo.CurrentCulture));
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task GenerateRecoveryCode()
    {
        // The body repeats the permission check, so a call that bypasses CanExecute does nothing.
        if (!HasUsersManage) return;
        var vm = new RecoveryCodeDialogViewModel(this._recovery, this._applicationHost, this._loc);
        await this._dialogService.ShowCustomDrawerAsync(this._loc.Get("Str_Settings_RecoveryCodeDrawerTitle"),
            vm, DrawerWidth.Standard);
        // Re-read after the drawer closes, since the dialog may have issued a new code.
        await LoadRecoveryStatusAsync();
    }

    [ObservableProperty]
    private string _searchText;
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private SortOption? _selectedSort;

    [ObservableProperty]
    private string _recoveryStatus;
    [ObservableProperty]
    private bool _recoveryMissing;
    /// <summary>
    /// Stays false until InitializeAsync has picked the default sort, so that assignment does not
    /// start a second load.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Unlike the sort handler, this reloads on every change, even before initialization; the load
    /// task is discarded, not awaited.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _ = LoadAsync();
    }

    partial void OnSelectedSortChanged(SortOption? value)
    {
        if (_initialized)
        {
            _ = LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // A null SelectedSort passes a null sort field and ascending order. Sorting is left to
            // the repository, while the text filter runs in memory afterwards.
            var users = await _userRepo.GetAllAsync(_session.OrganizationId, true, SelectedSort?.Value,
                SelectedSort?.Descending ?? false);
            // Blank or whitespace search keeps all users; otherwise this is a case-insensitive
            // substring match on name or email, e.g. "ann" matches the name "Joanna".
            IReadOnlyList<User> filtered = string.IsNullOrWhiteSpace(SearchText)
                ? users
                : users.Where(u =>
                    u.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    u.Email.Contains(SearchText, StringComparison.OrdinalIgnoreCase)).ToList();

            // The same collection instance is cleared and refilled so existing bindings see the
            // new contents.
            Users.Clear();
            foreach (var u in filtered) Users.Add(u);
        }
        finally
        {
            // Runs in finally so the busy flag clears even when the repository throws.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Asks the session on every read, so it reflects the current permissions without caching.
    /// </summary>
    public bool HasUsersManage => _session.Can("users.manage");

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task ManageRoles()
    {
        if (!HasUsersManage) return;
        var orgId = _session.OrganizationId;

        var roles = await _roleRepo.GetAllAsync(orgId);
        var permissions = await _roleRepo.GetAllPermissionsAsync();

        // The dialog drives role edits through these callbacks. New roles are saved as non-system
        // roles and audited. A permission save revokes the sessions of every user holding that
        // role.
        await _dialogService.ShowRolesDialogAsync(roles, permissions,
            createRoleAsync: async name =>
            {
                var role = new Role { OrganizationId = orgId, Name = name, IsSystem = false };
                await _roleRepo.SaveAsync(role);
                await _auditLogger.LogAsync("role.created", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_RoleCreated"), role.Name),
                "Role", role.Id);
                return role;
            },
            savePermissionsAsync: async (roleId, permissionIds) =>
            {
                await _roleRepo.SetPermissionsAsync(roleId, permissionIds);
                // The sessions of users holding this role drop so the change takes effect.
                var allUsers = await _userRepo.GetAllAsync(orgId, true);
                RevokeSessionsOf(allUsers.Where(u => u.UserRoles.Any(ur => ur.RoleId == roleId)));
            });
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task AddUser()
    {
        if (!HasUsersManage) return;
        var orgId = _session.OrganizationId;
        var roles = await _roleRepo.GetAllAsync(orgId);

        // A null user means the dialog was cancelled. No id is excluded from the uniqueness check,
        // so any existing user with that email blocks the address.
        var (user, password) = await _dialogService.ShowUserDialogAsync(orgId, null, roles, email => IsEmailUniqueAsync(email));
        if (user is null) return;

        // The null-forgiving operator relies on the dialog returning a password whenever it
        // returns a new user.
        user.PasswordHash = _passwordHasher.Hash(password!);
        user.MustChangePassword = user.Id != _session.UserId; // The creator keeps their own password; new users must change theirs
        await _userRepo.SaveAsync(user);
        await _auditLogger.LogAsync("user.created", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_UserCreated"), user.Name), "User", user.Id);
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task EditUser(User user)
    {
        if (!HasUsersManage) return;

        var orgId = _session.OrganizationId;
        var roles = await _roleRepo.GetAllAsync(orgId);

        // The edited user's own id is excluded, so keeping an unchanged email still counts as
        // unique.
        var (result, password) = await _dialogService.ShowUserDialogAsync(orgId, user, roles, email => IsEmailUniqueAsync(email, user.Id));
        if (result is null) return;

        // A null password means the password was left unchanged, so the stored hash and
        // MustChangePassword stay as they were.
        if (password is not null)
        {
            result.PasswordHash = _passwordHasher.Hash(password);
            result.MustChangePassword = result.Id != _session.UserId; // The creator keeps their own password; anyone else, even on an edit, must pick their own on next login
        }
        result.UpdatedAt = DateTime.UtcNow; // Mark for sync push even when only the role/active flag changes

        try
        {
            await _userRepo.SaveAsync(result);
        }
        catch (LastAdministratorException)
        {
            // When the repository rejects the save, the list is re-read from the repository, and
            // no audit entry or session revocation happens.
            await ShowLastAdministratorAsync();
            await LoadAsync();
            return;
        }

        await _auditLogger.LogAsync("user.edited", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_UserEdited"), result.Name), "User", result.Id);
        // Dropping the edited user's sessions applies role or active-flag changes right away;
        // editing yourself drops nothing.
        RevokeSessionsOf([result]);
        await LoadAsync();
    }

    private async Task<bool> IsEmailUniqueAsync(string email, Guid? excludeUserId = null)
    {
        var existing = await _userRepo.GetByEmailAsync(_session.OrganizationId, email);
        // Example: if the email belongs to user X, editing X returns true, but adding a user or
        // editing anyone else returns false.
        return existing is null || existing.Id == excludeUserId;
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task DeleteUser(User user)
    {
        if (!HasUsersManage) return;

        // Self-deactivation is refused before the confirmation prompt, with a single close button.
        if (user.Id == _session.UserId)
        {
            await _dialogService.ConfirmAsync(_loc.Get("Str_Users_CannotDeactivateSelfTitle"), _loc.Get("Str_Users_CannotDeactivateSelfMessage"), _loc.Get("Str_Common_Close"), false);
            return;
        }

        var confirm = await _dialogService.ConfirmAsync(_loc.Get("Str_Users_ConfirmDeactivateTitle"), _loc.Get("Str_Users_ConfirmDeactivateMessage"), _loc.Get("Str_Common_Confirm"), true);
        if (!confirm) return;

        try
        {
            // Unlike the edit path, a rejected delete returns without reloading the list.
            await _userRepo.DeleteAsync(user.Id);
        }
        catch (LastAdministratorException)
        {
            await ShowLastAdministratorAsync();
            return;
        }
        await _auditLogger.LogAsync("user.deactivated", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_UserDeactivated"), user.Name), "User", user.Id);
        RevokeSessionsOf([user]);
        await LoadAsync();
    }

    /// <summary>
    /// Reuses the self-deactivation title, paired with the last-administrator message and a single
    /// close button.
    /// </summary>
    private Task ShowLastAdministratorAsync() =>
        _dialogService.ConfirmAsync(_loc.Get("Str_Users_CannotDeactivateSelfTitle"), _loc.Get("Str_Users_LastAdministrator"),
            _loc.Get("Str_Common_Close"), false);

    /// <summary>
    /// The caller's own id is filtered out so the acting administrator keeps their session. The ids
    /// are materialized into a list before being handed over, and nothing happens when no revoker
    /// was supplied.
    /// </summary>
    private void RevokeSessionsOf(IEnumerable<User> users) =>
        _sessionRevoker?.Revoke(users.Select(u => u.Id).Where(id => id != _session.UserId).ToList());
}
