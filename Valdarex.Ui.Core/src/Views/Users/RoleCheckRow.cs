/*
 * Wraps one role as a checkable row in the user dialog's role checklist: the constructor sets the
 * starting tick, the generated IsChecked raises change notifications as the user toggles it, and
 * DisplayName translates the role name on every read.
 */
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Users;

/// <summary>
/// Fila de la checklist de roles del diálogo. <see cref="Role"/> es una
/// propiedad <b>de referencia</b>: el diálogo añade/quita referencias a
/// estas entidades sin tocar las columnas del rol.
/// </summary>
public partial class RoleCheckRow : ObservableObject
{
    private readonly ILocalizationService _loc;

    /// <summary>
    /// The dialog reads IsChecked both to build its unsaved-changes snapshot and to decide which
    /// roles the user keeps.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;

    public RoleCheckRow(Role role, bool isChecked, ILocalizationService loc)
    {
        _loc         = loc;
        Role         = role;
        _isChecked   = isChecked;   // campo directo: sin notificación de cambio al inicializar
    }

    /// <summary>Rol de referencia (nunca se edita ni se guarda).</summary>
    public Role Role { get; }

    /// <summary>Nombre traducido del rol.</summary>
    public string DisplayName => RoleNames.Display(Role, _loc);
}
