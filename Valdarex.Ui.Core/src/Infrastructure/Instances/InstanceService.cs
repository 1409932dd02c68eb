namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <inheritdoc cref="IInstanceService"/>
/// <param name="registry">
/// Injectable so a test can point the service at a scratch folder instead of the one the
/// paths were already fixed at.
/// </param>
public sealed class InstanceService(Func<InstanceRegistry> registry) : IInstanceService
{
    /// <summary>Uses the registry of the root the selected instance lives under.</summary>
    public InstanceService() : this(() => InstanceLocation.Registry) { }

    // Looked up on first use and forgotten after a rename.
    private InstanceInfo? _current;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public InstanceInfo Current
    {
        get
        {
            var id = InstanceLocation.CurrentId;
            return _current ??= registry().Find(id) ?? InstanceLocation.Current
                ?? new InstanceInfo(id, string.Empty, string.Empty, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        }
    }

    /// <inheritdoc />
    public string WindowTitle(string appName) => Instances.WindowTitle.For(appName, Current.Name);

    /// <inheritdoc />
    public IReadOnlyList<InstanceInfo> All() => registry().Load();

    /// <inheritdoc />
    public InstanceInfo Create(string name) => registry().Create(name);

    /// <inheritdoc />
    public void RenameCurrent(string name)
    {
        registry().Rename(Current.Id, name);
        _current = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public string FolderOf(InstanceInfo instance) => registry().FolderPath(instance);

    /// <inheritdoc />
    public bool NameIsTaken(string name, bool ignoreCurrent = false) =>
        registry().NameIsTaken(name, ignoreCurrent ? Current.Id : null);
}
