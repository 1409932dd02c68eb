/*
 * Stands in for Valdarex.WinUI's WinUiThemeService (IThemeService): there are no brushes to repaint here, so
 * applying a theme only keeps its key and says so.
 */
using Valdarex.Ui.Core.Services;

namespace Valdarex.HeadlessShell;

public sealed class ConsoleThemeService(HeadlessTerminal terminal) : IThemeService
{
    public string CurrentTheme { get; private set; } = "violet";

    public IReadOnlyList<string> AvailableThemes { get; } = ["violet", "ocean"];

    public void Apply(string themeKey)
    {
        // An empty or unknown key falls back to violet, as in WinUI.
        CurrentTheme = AvailableThemes.FirstOrDefault(t => string.Equals(t, themeKey, StringComparison.OrdinalIgnoreCase))
                       ?? AvailableThemes[0];
        terminal.WriteLine($"(theme {CurrentTheme}: nothing to paint on this console)");
    }
}
