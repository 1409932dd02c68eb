/*
 * Immutable positional record with a device's id, name, join and last-seen times, and an optional
 * revocation time.
 */
using System;

namespace Valdarex.Ui.Core.Operator;

public sealed record DeviceDto(
    Guid Id,
    string Name,
    DateTime JoinedAt,
    DateTime LastSeenAt,
    DateTime? RevokedAt);
