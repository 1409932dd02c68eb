using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Views.Devices;

/// <summary>
/// What the server knows about this establishment's enrolled devices (the
/// `GET /api/v1/sync/devices` wire format). Nullable fields stay null rather than
/// defaulting, so the client falls back to its own phrasing for a perpetual plan.
/// </summary>
public sealed record DeviceRosterDto(
    int Active,
    DateOnly? LicenseExpiresAt,
    IReadOnlyList<RosterDeviceDto> Devices);
