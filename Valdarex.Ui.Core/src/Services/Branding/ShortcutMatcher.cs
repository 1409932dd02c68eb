namespace Valdarex.Ui.Core.Services.Branding;

/// <summary>
/// Pure path reasoning behind sweeping the application's own shortcuts: no shell,
/// no filesystem writes, so it is testable and reusable beyond Windows.
/// </summary>
public static class ShortcutMatcher
{
    /// <summary>
    /// The install root of the running build: the immediate parent of its base
    /// directory, accepted only when that parent lies under
    /// <paramref name="localAppData"/> and the base directory is not a
    /// <c>bin</c> build output. Null when the directory cannot be one.
    /// </summary>
    public static string? InstallRoot(string baseDirectory, string localAppData)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory) || string.IsNullOrWhiteSpace(localAppData))
        {
            return null;
        }

        var full = TrimSeparators(Path.GetFullPath(baseDirectory));
        var parent = Path.GetDirectoryName(full);
        if (parent is null)
        {
            return null; // a drive root — nothing could be safely its own family
        }

        // The prefix ends in a separator, so a sibling folder whose name merely
        // starts with the same characters does not match, nor does the folder itself.
        var normalLocal = TrimSeparators(Path.GetFullPath(localAppData)) + Path.DirectorySeparatorChar;

        return parent.StartsWith(normalLocal, StringComparison.OrdinalIgnoreCase) &&
               !full.Contains(@"\bin\", StringComparison.OrdinalIgnoreCase)
            ? parent
            : null;
    }

    /// <summary>True when <paramref name="targetPath"/> lies under <paramref name="installRoot"/>.</summary>
    public static bool TargetBelongsTo(string targetPath, string installRoot)
    {
        if (string.IsNullOrWhiteSpace(targetPath) || string.IsNullOrWhiteSpace(installRoot))
        {
            return false;
        }

        var root = TrimSeparators(Path.GetFullPath(installRoot)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(targetPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static string TrimSeparators(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
