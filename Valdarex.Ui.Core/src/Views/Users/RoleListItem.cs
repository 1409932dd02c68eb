using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.Users;

/// <summary>
/// One role row: the entity plus its canonical display name (so the editor
/// shows the same per-culture name as everywhere else).
/// </summary>
public partial class RoleListItem : ObservableObject
{
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private int _permissionCount;

    public RoleListItem(Role role, ILocalizationService loc)
    {
        _loc = loc;
        Role = role;
    }

    public Role Role { get; }
    public Guid Id => Role.Id;
    public string Name => RoleNames.Display(Role, _loc);
    public bool IsSystem => Role.IsSystem;
}
