using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Auth.Entities;

namespace Valdarex.Ui.Core.Views.Users;

/// <summary>
/// One permission in the role matrix; the first row of each module carries its group header.
/// </summary>
public partial class PermissionCheckRow : ObservableObject
{
    [ObservableProperty]
    private bool _isChecked;

    public PermissionCheckRow(Permission permission, bool isChecked, string label, string? groupHeader)
    {
        Permission = permission;
        Label = label;
        GroupHeader = groupHeader;
        _isChecked = isChecked;
    }

    public Permission Permission { get; }
    public string Key => Permission.Key;
    public string Label { get; }
    public string? GroupHeader { get; }
    public bool HasGroupHeader => GroupHeader is not null;
}
