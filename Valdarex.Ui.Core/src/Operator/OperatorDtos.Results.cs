/*
 * Immutable records for operator calls: a local license with optional expiry and per-key grants,
 * and a generic result holding a value or a fixed error code.
 */
using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Operator;

public sealed record LocalLicenseDto(
    string Token,
    string Customer,
    Guid OrganizationId,
    DateOnly? ExpiresAt,
    IReadOnlyDictionary<string, int?> Grants);

/// <summary>Outcome of an operator call — a fixed code, never a raw message.</summary>
public sealed record OperatorResult<T>(T? Value, OperatorError Error, int? RetryAfterSeconds = null)
{
    public bool Succeeded => Error == OperatorError.None;

    public static OperatorResult<T> Ok(T value) => new(value, OperatorError.None);
    /// <summary>
    /// Value is left at default, which is null for reference types.
    /// </summary>
    public static OperatorResult<T> Fail(OperatorError error, int? retry = null) => new(default, error, retry);
}
