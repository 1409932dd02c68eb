/*
 * Builds the pending-months notice and the month label that both the notice and the registration
 * dialog's title and details use. TextAsync returns null early when there is no service or no
 * expenses.view permission. Otherwise it asks the service for the months pending as of today's
 * local date and joins their labels into the localized notice text.
 */
using System.Globalization;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.POS.Abstractions;

namespace Valdarex.Ui.Core.Views.Expenses;

/// <summary>
/// Reports the months a fixed-series account still waits for.
///
/// The surfaces that show it call the SAME rule, never their own copy of it.
/// The month itself, though, is NOT registered from here: that needs the
/// amount, which differs every entry.
/// </summary>
public static class FixedExpensesNotice
{
    /// <summary>
    /// The notice naming every month still waiting, joined with ", "; null when
    /// none is waiting or the user may not view expenses.
    /// </summary>
    public static async Task<string?> TextAsync(
        IFixedExpenseService fixedService, ISessionService session, ILocalizationService loc)
    {
        if (fixedService == null || !session.Can("expenses.view"))
            return null;

        var pending = await fixedService.GetPendingAsync(
            session.OrganizationId, DateOnly.FromDateTime(LocalDay.Today));

        if (pending.Count == 0)
            return null;

        // Months are listed in the order the service returns them.
        var months = string.Join(", ", pending.Select(p => MonthName(p.Month, loc)));

        return string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Expenses_FixedPendingNotice"), months);
    }

    /// <summary>
    /// The month written at the SHARED culture, "MMMM 'de' yyyy" for Spanish and
    /// "MMMM yyyy" otherwise. <see cref="AppCulture.SharedFor"/> gives the culture.
    /// </summary>
    public static string MonthName(DateOnly month, ILocalizationService loc)
    {
        var culture = AppCulture.SharedFor(loc.CurrentLanguage);

        // Only the language part is compared, so any Spanish regional culture gets the 'de'
        // wording, while every other culture uses the plain month and year.
        var pattern = string.Equals(culture.TwoLetterISOLanguageName, "es", StringComparison.OrdinalIgnoreCase)
            ? "MMMM 'de' yyyy"
            : "MMMM yyyy";

        return month.ToString(pattern, culture);
    }
}
