/*
 * Carries a sheet's id and name together with an optional version number.
 */
namespace Valdarex.Recipes;

public sealed record CascadeUpdate(Guid SheetId, string Name, int? VersionNumber);
