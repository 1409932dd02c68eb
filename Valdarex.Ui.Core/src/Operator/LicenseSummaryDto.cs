/*
 * Immutable record summarizing a license: customer, grants, optional expiry and status flags.
 */
using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Operator;

/// <summary>
/// Record equality compares Grants by reference, not by its entries. IssuedByServer is false when
/// omitted.
/// </summary>
public sealed record LicenseSummaryDto(
    string Customer,
    IReadOnlyDictionary<string, int?> Grants,
    DateOnly? ExpiresAt,
    bool InForce,
    DateTime LastSeenAt,
    bool IssuedByServer = false);
