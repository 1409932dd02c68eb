/*
 * Decides which side is behind when the server asks for a protocol version. It compares major and
 * minor numbers, and anything unreadable counts as the app being too old.
 */
using System.Globalization;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>Dos versiones del protocolo juntas — cuál le falta a cuál.</summary>
public static class ProtocolCompatibility
{
    public static ProtocolGap Compare(string? own, string? required)
    {
        // If either version cannot be read, the app is assumed to be too old.
        if (!TryParse(required, out var need) || !TryParse(own, out var have))
            return ProtocolGap.AppTooOld;

        // Tuples compare major first, then minor. Required "2.1" against own "2.3" gives
        // ServerTooOld; required "3" against own "2.9" compares (3,0) with (2,9) and gives
        // AppTooOld.
        return need.CompareTo(have) <= 0 ? ProtocolGap.ServerTooOld : ProtocolGap.AppTooOld;
    }

    private static bool TryParse(string? text, out (int Major, int Minor) version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Accepts a leading "v" or "V"; parts after the minor number are ignored, so "2.1.5" reads
        // as (2,1), and a missing minor counts as 0.
        var parts = text.Trim().TrimStart('v', 'V').Split('.');
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major))
            return false;

        var minor = 0;
        if (parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor))
            return false;

        version = (major, minor);
        return true;
    }
}
