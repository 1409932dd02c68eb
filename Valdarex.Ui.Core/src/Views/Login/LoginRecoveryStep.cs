namespace Valdarex.Ui.Core.Views.Login;

/// <summary>Where the access-recovery panel stands; drives what it paints.</summary>
public enum LoginRecoveryStep
{
    /// <summary>The panel is closed.</summary>
    None,

    /// <summary>Asking for the code and the new password.</summary>
    Code,

    /// <summary>Pointing the operator to support.</summary>
    Support,

    /// <summary>The password must be changed.</summary>
    MustChange,
}
