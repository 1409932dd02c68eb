/*
 * Reads the running assembly's version once, when the type is first used, and exposes it both in
 * full and with any build suffix after a plus sign removed.
 */
using System.Reflection;

namespace Valdarex.Ui.Core.Services;

/// <summary>The running build's version — the informational version, or the assembly
/// version for dev builds.</summary>
public static class AppVersionInfo
{
    /// <summary>The full informational version, e.g. "1.5.0+a3f2b1c".
    /// <see cref="Strip"/> removes the build metadata.</summary>
    public static string Full { get; } = Read();

    /// <summary>User-facing version: build metadata stripped. "1.5.0+a3f2b1c" →
    /// "1.5.0". Falls back to the assembly version when there is no informational
    /// version (dev builds without SourceRevisionId).</summary>
    public static string Display { get; } = Strip(Full);

    internal static string Strip(string full)
    {
        var plus = full.IndexOf('+', StringComparison.Ordinal);
        // Only a plus after the first character counts. For "1.5.0+abc" the plus sits at index 5,
        // so the result is "1.5.0". A string with no plus, or with a plus at the very start, comes
        // back unchanged.
        return plus > 0 ? full[..plus] : full;
    }

    private static string Read()
    {
        var asm = typeof(AppVersionInfo).Assembly;
        return asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                   ?.InformationalVersion
               ?? asm.GetName().Version?.ToString()
               ?? "desconocida";
    }
}
