using System;

namespace Valdarex.Licensing;

/// <summary>
/// One entry in the hardcoded grant catalogue.
/// <see cref="Default"/> is the value a grant falls back to when it is not
/// otherwise specified; <see cref="LiftedBy"/> names the feature that lifts
/// a limit.
/// </summary>
public sealed record GrantDefinition(
    string Key,
    GrantKind Kind,
    int? Default = null,
    string? LiftedBy = null)
{
    /// <summary>
    /// Resource key for the grant's display label.
    /// </summary>
    public string LabelKey => "Str_Grant_" + Key.Replace('.', '_');

    public string DescriptionKey => LabelKey + "_Desc";
}
