using System.Globalization;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Pins <see cref="CultureInfo.CurrentCulture"/> to the app's active
/// language while a print document is built.
/// </summary>
public static class PrintCulture
{
    /// <summary>
    /// Resolves the culture for the app's active language (Spanish when
    /// none is set), reusing the current culture when it already matches.
    /// </summary>
    public static CultureInfo For(ILocalizationService loc)
    {
        ArgumentNullException.ThrowIfNull(loc);
        var tag = string.IsNullOrWhiteSpace(loc.CurrentLanguage) ? "es" : loc.CurrentLanguage;
        var current = CultureInfo.CurrentCulture;
        if (string.Equals(current.TwoLetterISOLanguageName, tag, StringComparison.OrdinalIgnoreCase))
            return current;
        return CultureInfo.CreateSpecificCulture(tag);
    }

    /// <summary>
    /// Snapshot-and-restore in a <c>using</c>: the previous culture is
    /// restored when the returned scope is disposed.
    /// </summary>
    public static IDisposable Scope(ILocalizationService loc) => new Pin(For(loc));

    private sealed class Pin : IDisposable
    {
        private readonly CultureInfo _previous = CultureInfo.CurrentCulture;
        public Pin(CultureInfo culture) => CultureInfo.CurrentCulture = culture;
        public void Dispose() => CultureInfo.CurrentCulture = _previous;
    }
}
