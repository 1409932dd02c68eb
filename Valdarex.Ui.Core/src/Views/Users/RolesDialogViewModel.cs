/*
 * Manages a list of roles alongside a permission matrix for the selected role, and Initialize must
 * run before adding or saving does anything useful. Selecting a role rebuilds PermissionRows from
 * its assignments and records a snapshot of the checked permission ids as a sorted, comma-joined
 * string. HasUnsavedChanges compares the live matrix with that snapshot, and SavePermissions
 * refreshes the snapshot after the save callback succeeds. AddRole validates the trimmed name
 * against existing roles before calling the create callback and selecting the result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Auth.Constants;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Users;

/// <summary>
/// Role management: left = roles, right = the selected role's permission matrix.
/// Add-role and save-permissions report back through callbacks so the caller
/// owns authorization and persistence.
/// </summary>
public partial class RolesDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private IReadOnlyList<Permission> _allPermissions = Array.Empty<Permission>();
    /// <summary>
    /// Until Initialize replaces it, adding a role throws InvalidOperationException; saving
    /// defaults to a no-op.
    /// </summary>
    private Func<string, Task<Role>> _createRoleAsync = _ => throw new InvalidOperationException("Not initialized");
    private Func<Guid, IReadOnlyList<Guid>, Task> _savePermissionsAsync = (_, _) => Task.CompletedTask;

    [ObservableProperty]
    private RoleListItem? _selectedRole;

    [ObservableProperty]
    private string _newRoleName;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isSaving;

    // checked permission ids of the selected role, as persisted
    private string _savedPermissions;

    public event System.Action<bool>? RequestClose;

    public ObservableCollection<RoleListItem> Roles { get; }
    public ObservableCollection<PermissionCheckRow> PermissionRows { get; }

    public bool CanEditSelected => SelectedRole is { IsSystem: false };

    public RolesDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        Roles = new ObservableCollection<RoleListItem>();
        PermissionRows = new ObservableCollection<PermissionCheckRow>();
        _newRoleName = string.Empty;
        _errorMessage = string.Empty;
        _savedPermissions = string.Empty;
    }

    /// <param name="roles">all roles</param>
    /// <param name="allPermissions">every permission</param>
    /// <param name="createRoleAsync">creates a role; caller handles auth/persistence</param>
    /// <param name="savePermissionsAsync">replaces a role's permission set</param>
    public void Initialize(
        IReadOnlyList<Role> roles,
        IReadOnlyList<Permission> allPermissions,
        Func<string, Task<Role>> createRoleAsync,
        Func<Guid, IReadOnlyList<Guid>, Task> savePermissionsAsync)
    {
        _allPermissions = allPermissions;
        _createRoleAsync = createRoleAsync;
        _savePermissionsAsync = savePermissionsAsync;

        Roles.Clear();
        foreach (var role in roles)
            Roles.Add(new RoleListItem(role, _loc)
            {
                PermissionCount = role.RolePermissions.Count,
            });
        // Assigning SelectedRole runs OnSelectedRoleChanged, which builds the matrix; with no
        // roles it is null and the matrix stays empty.
        SelectedRole = Roles.FirstOrDefault();
    }

    // sorted canonical id list, for comparing the matrix against the DB state
    private string CheckedPermissions() => string.Join(
        ',',
        PermissionRows.Where(r => r.IsChecked)
            .Select(r => r.Permission.Id)
            .Order());

    /// <summary>
    /// Any text in the new-role box counts as unsaved, while matrix edits count only for non-system
    /// roles; for example, with snapshot "a,b" and b unchecked, the current string "a" differs, so
    /// this is true.
    /// </summary>
    public bool HasUnsavedChanges =>
        !string.IsNullOrWhiteSpace(NewRoleName) || (CanEditSelected && _savedPermissions != CheckedPermissions());

    [RelayCommand]
    private async Task AddRole()
    {
        var name = NewRoleName.Trim();
        if (name.Length == 0)
        {
            ShowError("Str_Roles_NameRequired");
            return;
        }

        // The name is checked case-insensitively against both the localized display name and the
        // stored name, so "admin" clashes with either form of an existing "Admin".
        if (Roles.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(r.Role.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            ShowError("Str_Roles_NameDuplicate");
            return;
        }

        IsSaving = true;
        try
        {
            // If the callback throws, IsSaving still resets and the exception propagates, leaving
            // NewRoleName as typed and the list unchanged.
            var created = await _createRoleAsync(name);
            var item = new RoleListItem(created, _loc) { PermissionCount = 0 };
            Roles.Add(item);
            NewRoleName = string.Empty;
            // Selecting the new item rebuilds the matrix from the created role's assignments.
            SelectedRole = item;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task SavePermissions()
    {
        // The same rule as CanEditSelected applies, so a missing selection or a system role is
        // ignored.
        if (SelectedRole is not { IsSystem: false } role) return;

        IsSaving = true;
        try
        {
            var selectedIds = PermissionRows
                .Where(r => r.IsChecked)
                .Select(r => r.Permission.Id)
                .ToList();
            // Ids are sent in matrix row order; only the snapshot is sorted.
            await _savePermissionsAsync(role.Id, selectedIds);
            role.PermissionCount = selectedIds.Count;
            // Resetting the snapshot after a successful save makes HasUnsavedChanges false for the
            // matrix.
            _savedPermissions = CheckedPermissions();
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(false);

    private void ShowError(string key)
    {
        ErrorMessage = _loc.Get(key);
        HasError = true;
    }

    // selecting a role loads its checked permissions into the matrix
    partial void OnSelectedRoleChanged(RoleListItem? value)
    {
        // CanEditSelected is computed from SelectedRole, so its change has to be raised by hand.
        OnPropertyChanged(nameof(CanEditSelected));
        HasError = false;

        PermissionRows.Clear();
        // The snapshot is cleared before the null return so that a deselected state compares
        // against an empty matrix.
        _savedPermissions = string.Empty;
        if (value is null) return;

        var assigned = value.Role.RolePermissions.Select(rp => rp.PermissionId).ToHashSet();

        // known permissions only, in PermissionKeys.All order, with a header on each module's first row
        string? currentGroup = null;
        // Permissions whose key is not in PermissionKeys.All are dropped, and the rest follow that
        // list's order.
        foreach (var permission in _allPermissions
            .Where(p => PermissionKeys.All.Contains(p.Key))
            .OrderBy(p => PermissionKeys.All.ToList().IndexOf(p.Key)))
        {
            var module = PermissionKeys.ModuleOf(permission.Key);
            // A header appears whenever the module differs from the previous row's; keys in
            // modules a, a, b give headers on rows one and three, and a module that reappears
            // after another gets a second header.
            var groupHeader = module != currentGroup ? _loc.Get("Str_PermissionGroup_" + module) : null;
            currentGroup = module;

            // The label key replaces dots with underscores, so a key "users.edit" looks up
            // "Str_Permission_users_edit".
            PermissionRows.Add(new PermissionCheckRow(
                permission,
                assigned.Contains(permission.Id),
                _loc.Get("Str_Permission_" + permission.Key.Replace('.', '_')),
                groupHeader));
        }

        // The snapshot is taken after the rows are built, so a freshly loaded role reports no
        // unsaved matrix changes.
        _savedPermissions = CheckedPermissions();
    }
}
