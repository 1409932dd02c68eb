/*
 * Every server call the operator console makes. Sign-in runs in two steps: StartSignInAsync sends
 * the email and password and returns a login step. VerifySignInAsync then finishes with a
 * challenge plus a code or a recovery code. Every call except HasLiveSessionAsync and SignOutAsync
 * wraps its payload in an OperatorResult, and every call accepts an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Operator;

/// <summary>The operator console's calls to the server: sign-in, businesses, plans, licenses and users.</summary>
public interface IOperatorApi
{
    /// <summary>
    /// Read without awaiting. HasLiveSessionAsync is the awaited call for whether a session is
    /// still live.
    /// </summary>
    bool IsSignedIn { get; }

    Task<bool> HasLiveSessionAsync(CancellationToken ct = default);

    Task<OperatorResult<OperatorLoginStepDto>> StartSignInAsync(string email, string password, CancellationToken ct = default);

    /// <summary>
    /// Second sign-in step: takes a challenge, a code and a recovery code, and its result carries
    /// an OperatorSessionDto.
    /// </summary>
    Task<OperatorResult<OperatorSessionDto>> VerifySignInAsync(string challenge, string code, string recoveryCode, CancellationToken ct = default);

    Task SignOutAsync(CancellationToken ct = default);

    /// <summary>
    /// Listing is paged: search and status narrow it, and page and pageSize pick the slice.
    /// </summary>
    Task<OperatorResult<OrganizationPageDto>> ListOrganizationsAsync(string search, string status, int page, int pageSize, CancellationToken ct = default);

    Task<OperatorResult<OrganizationDetailDto>> GetOrganizationAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// A suspension takes a reason; ReactivateAsync takes only the id. Both carry a bool in their
    /// result.
    /// </summary>
    Task<OperatorResult<bool>> SuspendAsync(Guid id, string reason, CancellationToken ct = default);

    Task<OperatorResult<bool>> ReactivateAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// A device is named by both its organization id and its own id.
    /// </summary>
    Task<OperatorResult<bool>> RevokeDeviceAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default);

    /// <summary>
    /// Audit is paged and can be narrowed to one organization and one action; unlike listing, it
    /// takes no page size.
    /// </summary>
    Task<OperatorResult<AuditPageDto>> AuditAsync(Guid? organizationId, string action, int page, CancellationToken ct = default);

    Task<OperatorResult<CreatedBusinessDto>> CreateBusinessAsync(CreateBusinessInput input, CancellationToken ct = default);

    Task<OperatorResult<IssuingStatusDto>> IssuingStatusAsync(CancellationToken ct = default);

    Task<OperatorResult<IReadOnlyList<PlanDto>>> PlansAsync(CancellationToken ct = default);

    Task<OperatorResult<PlanDto>> SavePlanAsync(PlanInput plan, CancellationToken ct = default);

    Task<OperatorResult<bool>> DeletePlanAsync(Guid id, CancellationToken ct = default);

    Task<OperatorResult<IReadOnlyList<IssuedLicenseDto>>> LicenseHistoryAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>
    /// Issuing is scoped to an organization, while IssueLocalLicenseAsync takes only its input and
    /// no organization id.
    /// </summary>
    Task<OperatorResult<IssuedLicenseDto>> IssueLicenseAsync(Guid organizationId, IssueLicenseInput input, CancellationToken ct = default);

    Task<OperatorResult<LocalLicenseDto>> IssueLocalLicenseAsync(LocalLicenseInput input, CancellationToken ct = default);

    Task<OperatorResult<BusinessUsersDto>> BusinessUsersAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>
    /// Creating a user and restoring an administrator are both scoped to an organization, and both
    /// return a ProvisionedUserDto.
    /// </summary>
    Task<OperatorResult<ProvisionedUserDto>> CreateBusinessUserAsync(Guid organizationId, CreateBusinessUserInput input, CancellationToken ct = default);

    Task<OperatorResult<ProvisionedUserDto>> RestoreAdministratorAsync(Guid organizationId, RestoreAdministratorInput input, CancellationToken ct = default);
}
