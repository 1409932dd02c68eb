namespace Valdarex.Recipes;

// One sheet a cascade rewrote.
public sealed record CascadeUpdate(Guid SheetId, string Name, int? VersionNumber);

// Everything one repricing pass (or one propagation) rewrote. `Any` tells whether anything changed.
public sealed record CascadeResult(IReadOnlyList<CascadeUpdate> Updated)
{
    public static readonly CascadeResult None = new([]);

    public bool Any => Updated.Count > 0;
}
