namespace Valdarex.Ui.Core.Operator;

/// <summary>Full detail of one organization (the single-org GET).</summary>
/// <param name="Summary">The organization header.</param>
/// <param name="ContactEmail">The edited contact email (empty when not yet edited).</param>
/// <param name="Licenses">Every license for the organization.</param>
/// <param name="Devices">Every device bound to the organization.</param>
public sealed record OrganizationDetailDto(
    OrganizationSummaryDto Summary,
    string ContactEmail,
    IReadOnlyList<LicenseSummaryDto> Licenses,
    IReadOnlyList<DeviceDto> Devices);

/// <summary>One operator-API audit-log entry.</summary>
/// <param name="Id">The entry id.</param>
/// <param name="CreatedAt">When it was logged (UTC).</param>
/// <param name="OperatorEmail">The signed-in operator's email.</param>
/// <param name="Action">The action string (e.g. issuing.set).</param>
/// <param name="OrganizationId">The affected organization, when applicable.</param>
/// <param name="Summary">Action-specific metadata (JSON).</param>
/// <param name="IpAddress">The operator's client address.</param>
public sealed record AuditEntryDto(
    Guid Id,
    DateTime CreatedAt,
    string OperatorEmail,
    string Action,
    Guid? OrganizationId,
    string? Summary,
    string? IpAddress);

/// <summary>One page of the operator audit log, newest first.</summary>
/// <param name="Items">The entries in the page.</param>
/// <param name="Total">The total matching entries.</param>
/// <param name="Page">The 1-based page number.</param>
/// <param name="PageSize">Entries per page.</param>
public sealed record AuditPageDto(
    IReadOnlyList<AuditEntryDto> Items,
    int Total,
    int Page,
    int PageSize);

/// <summary>
/// The <c>POST /operator/login</c> response for one step of the operator sign-in: the next step,
/// the challenge to send back with it and, for TOTP enrolment, the shared secret.
/// </summary>
/// <param name="Step">The login step.</param>
/// <param name="Challenge">The short-lived challenge to send back with the TOTP step.</param>
/// <param name="Secret">The base32 TOTP shared secret.</param>
/// <param name="OtpAuthUri">The otpauth:// URI for that secret.</param>
public sealed record OperatorLoginStepDto(
    string Step,
    string? Challenge,
    string? Secret,
    string? OtpAuthUri);

/// <summary>
/// The signed-in session: every operator call carries this opaque expiring key.
/// </summary>
/// <param name="SessionKey">The opaque session key.</param>
/// <param name="ExpiresAt">When it expires (UTC).</param>
/// <param name="RecoveryCodes">
/// The single-use recovery codes, shown only on first enrolment.
/// </param>
public sealed record OperatorSessionDto(
    string SessionKey,
    DateTime ExpiresAt,
    IReadOnlyList<string>? RecoveryCodes);

/// <summary>
/// The <c>GET operator/issuing/status</c> response: whether activation keys are being issued;
/// <see cref="Message"/> explains when they are not. <see cref="Ready"/> is true when the
/// state is <c>ready</c>, so callers can gate issuance without parsing the state string.
/// </summary>
public sealed record IssuingStatusDto(
    string State,
    string? KeyId,
    DateOnly? KeyValidUntil,
    string? Message)
{
    public bool Ready => State == "ready";
}
