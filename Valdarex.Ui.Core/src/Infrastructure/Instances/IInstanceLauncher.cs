namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// Opens another instance's window.
/// </summary>
public interface IInstanceLauncher
{
    /// <summary>
    /// Starts the instance's own copy of the app.
    /// <paramref name="closeThisWindow"/> decides whether this window goes too.
    /// </summary>
    void Open(InstanceInfo instance, bool closeThisWindow);
}
