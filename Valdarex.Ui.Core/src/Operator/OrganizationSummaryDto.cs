/*
 * Immutable record summarizing one organization: identity, active state, suspension details,
 * license expiry, device count and last activity.
 */
using System;

namespace Valdarex.Ui.Core.Operator;

/// <summary>
/// The suspension fields, the first administrator email, the license expiry and the last activity
/// time may be null.
/// </summary>
public sealed record OrganizationSummaryDto(
    Guid Id,
    string Name,
    string Code,
    bool Active,
    string? SuspensionReason,
    DateTime? SuspendedAt,
    DateTime CreatedAt,
    string? FirstAdministratorEmail,
    DateOnly? LicenseExpiresAt,
    int ActiveDevices,
    DateTime? LastActivityAt);
