using System.Text.Json.Serialization;

namespace Valdarex.Ui.Core.Operator;

/// <summary>
/// A plan as the desktop Operator app sees it.
/// </summary>
/// <remarks>
/// Defined here rather than reusing <c>PlanResponse</c> wholesale so <c>Valdarex.Ui.Core</c>
/// stays free of the server assembly.
/// </remarks>
public sealed record PlanDto(
    Guid Id,
    string Name,
    IReadOnlyDictionary<string, int?> Grants,
    int? DurationDays)
{
    /// <summary>Whether a business on this plan may join more than one computer (the multi_device feature).</summary>
    [JsonIgnore]
    public bool CanJoinComputers => Licensing.GrantSet.From(Grants).IsEnabled("multi_device");
}

/// <summary>
/// What the operator fills in to create a plan — either a new one or, when <see cref="Id"/> is
/// set, a replacement for an existing one.
/// </summary>
public sealed record PlanInput(
    Guid? Id,
    string Name,
    IReadOnlyDictionary<string, int?> Grants,
    int? DurationDays);

/// <summary>
/// A license the server issued — what the local issue path returns, and what the online
/// portal's history works from. <see cref="ExpiresAt"/> is null for a perpetual license;
/// <see cref="PlanName"/> is null when it was issued against a free-typed grant set.
/// </summary>
public sealed record IssuedLicenseDto(
    Guid LicenseId,
    string Kind,
    string Customer,
    IReadOnlyDictionary<string, int?> Grants,
    DateOnly IssuedAt,
    DateOnly? ExpiresAt,
    string? PlanName,
    string? OperatorEmail,
    bool Current,
    DateTime CreatedAt);

/// <summary>
/// What the operator fills in to issue a license. <see cref="PlanId"/> names an
/// entitlement plan to take the grant set from — when null, <see cref="Grants"/> is
/// free-typed.
/// </summary>
public sealed record IssueLicenseInput(
    Guid? PlanId,
    string Customer,
    IReadOnlyDictionary<string, int?> Grants,
    DateOnly? ExpiresAt,
    int? DurationDays,
    bool Perpetual);

/// <summary>
/// What the local issue path takes: the request code from the activation screen, plus the
/// same terms the online path sends. The local path does not write the row on the server — the
/// desktop app does, after it has verified the license document this request returns.
/// </summary>
public sealed record LocalLicenseInput(string RequestCode, IssueLicenseInput Terms);
