using System.Collections.Generic;

namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// Which instance data directory this install runs on, and the rest of the
/// instances on this machine.
/// </summary>
public interface IInstanceService
{
    /// <summary>The instance this install was started with.</summary>
    InstanceInfo Current { get; }

    /// <summary>The title-bar text for this install, built from the app's own name.</summary>
    string WindowTitle(string appName);

    /// <summary>Every instance there is.</summary>
    IReadOnlyList<InstanceInfo> All();

    /// <summary>Creates an instance.</summary>
    InstanceInfo Create(string name);

    /// <summary>Renames the instance this install is running on.</summary>
    void RenameCurrent(string name);

    /// <summary>
    /// Whether <paramref name="name"/> is already taken by another instance.
    /// </summary>
    bool NameIsTaken(string name, bool ignoreCurrent = false);

    /// <summary>The folder an instance's data lives in.</summary>
    string FolderOf(InstanceInfo instance);

    /// <summary>Raised when the instances change.</summary>
    event System.EventHandler Changed;
}
