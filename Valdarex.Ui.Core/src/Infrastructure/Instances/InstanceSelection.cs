namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// Chooses which instance to use when the program starts without being told.
///
/// The rule is deliberately dull: so that choosing the same thing twice gives the same answer and
/// a passed argument beats anything inferred. Nothing is guessed from what is on disk — having
/// three instances' data in one machine is ordinary, and opening someone else's is how a sale
/// goes into the wrong set.
/// </summary>
public static class InstanceSelection
{
    /// <summary>Command-line switch that chooses an instance for one launch only.</summary>
    public const string Argument = "--instance";

    /// <summary>
    /// The instance id named on the command line (<c>--instance &lt;id&gt;</c> or
    /// <c>--instance=&lt;id&gt;</c>), or null when there is none or its value is not a valid id.
    /// </summary>
    public static Guid? ParseArgument(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            string? value = null;
            if (string.Equals(args[i], Argument, StringComparison.OrdinalIgnoreCase))
            {
                value = i + 1 < args.Count ? args[i + 1] : null;
            }
            else if (args[i].StartsWith(Argument + "=", StringComparison.OrdinalIgnoreCase))
            {
                value = args[i][(Argument.Length + 1)..];
            }
            if (value is not null && Guid.TryParse(value, out var id)) return id;
        }
        return null;
    }

    /// <summary>
    /// The instance to open, and whether one was named and wasn't there.
    ///
    /// When the named one is gone — the folder was moved by hand, or the id never existed on
    /// this machine — the usual choice is made and flagged, so a stale shortcut still lands
    /// somewhere sensible instead of failing.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="instances"/> is empty.</exception>
    public static (InstanceInfo Instance, bool IdWasNotFound) Choose(
        IReadOnlyList<InstanceInfo> instances, Guid? requested)
    {
        ArgumentOutOfRangeException.ThrowIfZero(instances.Count);

        if (requested is { } id && instances.FirstOrDefault(i => i.Id == id) is { } named)
            return (named, false);

        var latest = instances.OrderByDescending(i => i.LastUsedAt).ThenBy(i => i.CreatedAt).First();
        return (latest, requested.HasValue);
    }
}
