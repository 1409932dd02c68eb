using System.Globalization;

namespace Valdarex.Ui.Core.Views.Login;

/// <summary>
/// Pure formatting for the Login screen's running clock — no timer, no
/// localization service, no UI, so these are unit-testable in isolation and the
/// screen can tick by itself.
///
/// <para>
/// The clock follows the UI LANGUAGE, not the OS culture: an admin who runs the
/// app in English on a Spanish Windows still reads "7:23 PM · Tuesday, 23 June
/// 2026", while a Spanish-language operator reads "19:23 · martes, 23 de junio
/// de 2026". That mapping lives here in one place rather than being threaded
/// through the localization service as a culture.
/// </para>
/// </summary>
public static class LoginClock
{
    /// <summary>The culture the clock renders with for a UI language code.</summary>
    public static CultureInfo CultureFor(string languageCode) =>
        CultureInfo.GetCultureInfo(
            string.Equals(languageCode, "en", StringComparison.OrdinalIgnoreCase) ? "en-US" : "es-ES");

    /// <summary>Short time ("7:23 PM" / "19:23") for the culture's own convention.</summary>
    public static string Time(DateTime now, CultureInfo culture) => now.ToString("t", culture);

    /// <summary>Long date ("Tuesday, 23 June 2026" / "martes, 23 de junio de 2026").</summary>
    public static string Date(DateTime now, CultureInfo culture) => now.ToString("D", culture);

    /// <summary>
    /// Time from <paramref name="now"/> until the start of the next minute — the
    /// delay before the clock's next tick, so it changes exactly as the minute
    /// rolls over rather than drifting up to a second late.
    /// </summary>
    public static TimeSpan UntilNextMinute(DateTime now) =>
        TimeSpan.FromSeconds(60 - now.Second) - TimeSpan.FromMilliseconds(now.Millisecond);
}
