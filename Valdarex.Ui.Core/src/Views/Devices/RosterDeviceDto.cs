using System.Text.Json.Serialization;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.Devices;

/// <summary>One device of the organization's roster as sent by the server;
/// field names match the JSON.</summary>
public sealed record RosterDeviceDto(
    Guid Id,
    string Name,
    DateTime JoinedAt,
    DateTime LastSeenAt,
    DateOnly? LicenseExpiresAt,
    DateTime? RevokedAt,
    bool IsThisDevice)
{
    [JsonIgnore] public bool CanRevoke => RevokedAt is null && !IsThisDevice;
    // Stamps are shown in local time; the licence expiry is a plain day.
    [JsonIgnore] public string Line =>
        $"{LocalDay.ToLocal(JoinedAt):d} · {LocalDay.ToLocal(LastSeenAt):g}"
        + (LicenseExpiresAt is { } exp ? $" · {exp:dd/MM/yyyy}" : string.Empty);
}
