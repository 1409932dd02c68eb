/*
 * Turns a sync protocol mismatch into a localized message, and answers whether the app itself must
 * be updated. ProtocolCompatibility.Compare decides which side is behind, and both methods default
 * the app's own version to "4.8".
 */
using System.Globalization;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// The UI-facing read of <see cref="ProtocolCompatibility"/>: the comparison itself lives
/// there.
/// </summary>
public static class SyncProtocolNotice
{
    /// <summary>
    /// The localized message for a protocol mismatch: the app is too old, or else the server.
    /// </summary>
    public static string Describe(ILocalizationService loc, string required, string own = "4.8")
    {
        // Any result other than AppTooOld selects the server-too-old text, including whatever
        // Compare returns for equal versions.
        var key = ProtocolCompatibility.Compare(own, required) == ProtocolGap.AppTooOld
            ? "Str_Sync_ProtocolAppTooOld" : "Str_Sync_ProtocolServerTooOld";
        // The localized template receives the required version as argument 0 and the app's own
        // version as argument 1.
        return string.Format(
            CultureInfo.CurrentCulture, loc.Get(key), required, own);
    }

    public static bool AppNeedsUpdate(string required, string own = "4.8") =>
        ProtocolCompatibility.Compare(own, required) == ProtocolGap.AppTooOld;
}
