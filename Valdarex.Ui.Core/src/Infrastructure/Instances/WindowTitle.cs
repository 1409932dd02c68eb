namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// Window title including the instance, so two VALDAREX windows on different companies
/// are never ambiguous — neither on screen nor in an alt-tab list.
/// </summary>
public static class WindowTitle
{
    /// <summary>
    /// <paramref name="appName"/> alone when the instance has no display name, so a user
    /// who has not said what their company is called gets exactly the title they always
    /// had rather than a trailing dash.
    /// </summary>
    public static string For(string appName, string instanceName) =>
        string.IsNullOrWhiteSpace(instanceName) ? appName : $"{appName} — {instanceName.Trim()}";
}
