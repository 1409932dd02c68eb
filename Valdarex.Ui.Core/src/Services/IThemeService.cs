/*
 * The current theme, the available theme keys, and a way to apply one.
 */
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Services;

public interface IThemeService
{
    string CurrentTheme { get; }

    IReadOnlyList<string> AvailableThemes { get; }

    void Apply(string themeKey);
}
