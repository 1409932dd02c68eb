/*
 * Wraps one role as a checkable row, with a localized DisplayName and an observable IsChecked flag
 * seeded by the constructor.
 */
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Users;

public partial class RoleCheckRow : ObservableObject
{
    private readonly ILocalizationService _loc;

    public RoleCheckRow(Role role, bool isChecked, ILocalizationService loc)
    {
        _loc = loc;
        Role = role;
        // Writes the backing field directly, so constructing a row raises no change notification.
        _isChecked = isChecked;
    }

    public Role Role { get; }

    public string DisplayName => RoleNames.Display(Role, _loc);

    [ObservableProperty]
    private bool _isChecked;
}
