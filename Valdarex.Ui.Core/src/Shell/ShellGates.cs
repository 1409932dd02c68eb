/*
 * Answers whether the shell may show a section or tab, reading section gates from ShellMenu and
 * looking each gate up by reflection on ShellViewModel.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Valdarex.Ui.Core.Shell;

/// <summary>
/// Resolve shell section/tab availability against <see cref="ShellMenu"/> (the canonical roster).
/// Keys prefixed "tab:" are resolved as tabs; other keys as sections, whose gate names a boolean
/// property of the shell.
/// </summary>
public static class ShellGates
{
    public static bool IsAllowed(ShellViewModel shell, string sectionKey)
    {
        // For example, "tab:ventas" becomes CanTab("ventas").
        if (sectionKey.StartsWith("tab:", StringComparison.Ordinal))
            return shell.CanTab(sectionKey[4..]);
        var section = ShellMenu.Sections.FirstOrDefault(s => s.Key == sectionKey);
        if (section is null) return false;
        if (section.Gate is null) return true;

        // A gate naming no public instance property, or one whose value is not bool, denies
        // access, as an unknown key does.
        var value = typeof(ShellViewModel).GetProperty(section.Gate, BindingFlags.Instance | BindingFlags.Public)?.GetValue(shell);
        return value is bool allowed && allowed;
    }
}
