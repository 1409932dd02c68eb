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
    private readonly IUserRepository csp;
    private readonly IRoleRepository csq;
    private readonly IPasswordHasher csr;
    private readonly IDialogService css;
    private readonly ISessionService cst;
    private readonly IAuditLogger csu;
    private readonly ILocalizationService csv;
    private readonly PasswordRecoveryService csw;
    private readonly IApplicationHost csx;

    // Optional kick of the open sessions of changed or deactivated users; may be null.
    private readonly IUserSessionRevoker? csy;
    public UsersViewModel(IUserRepository userRepo, IRoleRepository roleRepo, IPasswordHasher passwordHasher, IDialogService dialogService, ISessionService session, IAuditLogger auditLogger, ILocalizationService loc, PasswordRecoveryService recovery, IApplicationHost applicationHost, IUserSessionRevoker? sessionRevoker = null)
    {
        this.csp = userRepo;
        this.csq = roleRepo;
        this.csr = passwordHasher;
        this.css = dialogService;
        this.cst = session;
        this.csu = auditLogger;
        this.csv = loc;
        this.csw = recovery;
        this.csx = applicationHost;
        this.csy = sessionRevoker;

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
        SortChoices.AddBoth(SortOptions, this.csv, "name", "Str_Common_SortFieldName", SortKind.Text);
        SortChoices.AddBoth(SortOptions, this.csv, "updatedAt", "Str_Common_SortFieldLastAccess", SortKind.Date);
        SortChoices.AddBoth(SortOptions, this.csv, "email", "Str_Common_SortFieldEmail", SortKind.Text);

        SelectedSort = SortOptions[0];

        _initialized = true;
        await LoadAsync();

        // Recovery-code status loads after the list — never gates the Users list.
        await LoadRecoveryStatusAsync();
    }

    private async Task LoadRecoveryStatusAsync()
    {
        DateTime? issuedAt = await this.csw.CodeIssuedAtAsync(this.cst.OrganizationId);
        RecoveryMissing = issuedAt is null;

        // Format in the device's own time zone.
        RecoveryStatus = issuedAt is null
            ? this.csv.Get("Str_Settings_RecoveryCodeStatusOff")
            : string.Format(CultureInfo.CurrentCulture, this.csv.Get("Str_Settings_RecoveryCodeStatusOn"),
                issuedAt.Value.ToLocal().ToString("d", CultureInfo.CurrentCulture));
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task GenerateRecoveryCode()
    {
        if (!HasUsersManage) return;
        var vm = new RecoveryCodeDialogViewModel(this.csw, this.csx, this.csv);
        await this.css.ShowCustomDrawerAsync(this.csv.Get("Str_Settings_RecoveryCodeDrawerTitle"),
            vm, DrawerWidth.Standard);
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
    private bool _initialized;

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
            var users = await csp.GetAllAsync(cst.OrganizationId, true, SelectedSort?.Value,
                SelectedSort?.Descending ?? false);
            IReadOnlyList<User> filtered = string.IsNullOrWhiteSpace(SearchText)
                ? users
                : users.Where(u =>
                    u.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    u.Email.Contains(SearchText, StringComparison.OrdinalIgnoreCase)).ToList();

            Users.Clear();
            foreach (var u in filtered) Users.Add(u);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public bool HasUsersManage => cst.Can("users.manage");

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task ManageRoles()
    {
        if (!HasUsersManage) return;
        var orgId = cst.OrganizationId;

        var roles = await csq.GetAllAsync(orgId);
        var permissions = await csq.GetAllPermissionsAsync();

        await css.ShowRolesDialogAsync(roles, permissions,
            createRoleAsync: async name =>
            {
                var role = new Role { OrganizationId = orgId, Name = name, IsSystem = false };
                await csq.SaveAsync(role);
                await csu.LogAsync("role.created", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, csv.Get("Str_Audit_RoleCreated"), role.Name),
                "Role", role.Id);
                return role;
            },
            savePermissionsAsync: async (roleId, permissionIds) =>
            {
                await csq.SetPermissionsAsync(roleId, permissionIds);
                // The sessions of users holding this role drop so the change takes effect.
                var allUsers = await csp.GetAllAsync(orgId, true, SelectedSort?.Value, SelectedSort?.Descending ?? false);
                RevokeSessionsOf(allUsers.Where(u => u.UserRoles.Any(ur => ur.RoleId == roleId)));
            });
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task AddUser()
    {
        if (!HasUsersManage) return;
        var orgId = cst.OrganizationId;
        var roles = await csq.GetAllAsync(orgId);

        var (user, password) = await css.ShowUserDialogAsync(orgId, null, roles, email => IsEmailUniqueAsync(email));
        if (user is null) return;

        user.PasswordHash = csr.Hash(password!);
        user.MustChangePassword = user.Id != cst.UserId; // The creator keeps their own password; new users must change theirs
        await csp.SaveAsync(user);
        await csu.LogAsync("user.created", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, csv.Get("Str_Audit_UserCreated"), user.Name), "User", user.Id);
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task EditUser(User user)
    {
        if (!HasUsersManage) return;

        var orgId = cst.OrganizationId;
        var roles = await csq.GetAllAsync(orgId);

        var (result, password) = await css.ShowUserDialogAsync(orgId, user, roles, email => IsEmailUniqueAsync(email, user.Id));
        if (result is null) return;

        if (password is not null)
        {
            result.PasswordHash = csr.Hash(password);
            result.MustChangePassword = result.Id != cst.UserId; // The creator keeps their own password; anyone else, even on an edit, must pick their own on next login
        }
        result.UpdatedAt = DateTime.UtcNow; // Mark for sync push even when only the role/active flag changes

        try
        {
            await csp.SaveAsync(result);
        }
        catch (LastAdministratorException)
        {
            await ShowLastAdministratorAsync();
            await LoadAsync();
            return;
        }

        await csu.LogAsync("user.edited", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, csv.Get("Str_Audit_UserEdited"), result.Name), "User", result.Id);
        RevokeSessionsOf([result]);
        await LoadAsync();
    }

    private async Task<bool> IsEmailUniqueAsync(string email, Guid? excludeUserId = null)
    {
        var existing = await csp.GetByEmailAsync(cst.OrganizationId, email);
        return existing is null || existing.Id == excludeUserId;
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task DeleteUser(User user)
    {
        if (!HasUsersManage) return;

        if (user.Id == cst.UserId)
        {
            await css.ConfirmAsync(csv.Get("Str_Users_CannotDeactivateSelfTitle"), csv.Get("Str_Users_CannotDeactivateSelfMessage"), csv.Get("Str_Common_Close"), false);
            return;
        }

        var confirm = await css.ConfirmAsync(csv.Get("Str_Users_ConfirmDeactivateTitle"), csv.Get("Str_Users_ConfirmDeactivateMessage"), csv.Get("Str_Common_Confirm"), true);
        if (!confirm) return;

        try
        {
            await csp.DeleteAsync(user.Id);
        }
        catch (LastAdministratorException)
        {
            await ShowLastAdministratorAsync();
            return;
        }
        await csu.LogAsync("user.deactivated", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, csv.Get("Str_Audit_UserDeactivated"), user.Name), "User", user.Id);
        RevokeSessionsOf([user]);
        await LoadAsync();
    }

    private Task ShowLastAdministratorAsync() =>
        css.ConfirmAsync(csv.Get("Str_Users_CannotDeactivateSelfTitle"), csv.Get("Str_Users_LastAdministrator"),
            csv.Get("Str_Common_Close"), false);

    private void RevokeSessionsOf(IEnumerable<User> users) =>
        csy?.Revoke(users.Select(u => u.Id).Where(id => id != cst.UserId).ToList());
}
