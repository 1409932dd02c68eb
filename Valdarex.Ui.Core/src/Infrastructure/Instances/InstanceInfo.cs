namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// A named data set of the program. Each one keeps its own database, backups, printer device and
/// licence, so one person's data and another's never share a file or a switch.
/// </summary>
/// <param name="Id">Stays the same for the life of the instance, even if it is renamed.</param>
/// <param name="Name">Chosen by the person; never a technical identifier.</param>
/// <param name="Folder">Relative to the ValdarexPOS folder, so the whole tree can be copied elsewhere.</param>
/// <param name="CreatedAt">When the instance was made here.</param>
/// <param name="LastUsedAt">Last time it was opened on this computer. Used to open the latest one.</param>
public sealed record InstanceInfo(
    Guid Id,
    string Name,
    string Folder,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastUsedAt)
{
    /// <summary>Used when an installation is put in use without being named.</summary>
    public const string DefaultDisplayName = "Valdarex POS";

    /// <summary>The instance name, or <see cref="DefaultDisplayName"/> when it has none.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? DefaultDisplayName : Name;

    /// <summary>First eight characters of the id, for support lines and log entries.</summary>
    public string ShortId => Id.ToString("N")[..8];
}
