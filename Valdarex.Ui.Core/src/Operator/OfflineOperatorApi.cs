/*
 * Implements IOperatorApi with nothing behind it. Each data call hands back an already completed
 * task holding a failed OperatorResult, built by one shared helper. The session queries answer
 * false, and sign-out finishes at once. No work is ever awaited and no cancellation token is read,
 * so callers reach their failure path without any delay.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Operator
{
    /// <summary>
    /// A provider that is not running. Every call reports <see cref="OperatorError.Unreachable"/>
    /// without spending the network round trip it cannot make.
    /// </summary>
    internal sealed class OfflineOperatorApi : IOperatorApi
    {
        /// <summary>
        /// The class holds no session, so a caller that checks this before calling out sees a
        /// signed-out state every time.
        /// </summary>
        public bool IsSignedIn => false;

        /// <summary>
        /// Gives the same answer as IsSignedIn, wrapped in a completed task so an awaiting caller
        /// continues at once.
        /// </summary>
        public Task<bool> HasLiveSessionAsync(CancellationToken ct = default) => Task.FromResult(false);

        /// <summary>
        /// Each call creates a new completed task. T only chooses the result type; no value of T is
        /// ever produced.
        /// </summary>
        private static Task<OperatorResult<T>> Down<T>()
            => Task.FromResult(OperatorResult<T>.Fail(OperatorError.Unreachable, null));

        /// <summary>
        /// Sign-in fails at its first step, so this provider never hands out a challenge that
        /// VerifySignInAsync could continue.
        /// </summary>
        public Task<OperatorResult<OperatorLoginStepDto>> StartSignInAsync(string email, string password, CancellationToken ct = default)
            => Down<OperatorLoginStepDto>();

        public Task<OperatorResult<OperatorSessionDto>> VerifySignInAsync(string challenge, string code, string recoveryCode, CancellationToken ct = default)
            => Down<OperatorSessionDto>();

        /// <summary>
        /// Sign-out completes without an error rather than failing, since there is no session here
        /// to end.
        /// </summary>
        public Task SignOutAsync(CancellationToken ct = default) => Task.CompletedTask;

        /// <summary>
        /// The search and paging arguments are ignored and not checked, so page 0 gets the same
        /// Unreachable result as page 1.
        /// </summary>
        public Task<OperatorResult<OrganizationPageDto>> ListOrganizationsAsync(string? search, string? status, int page, int pageSize, CancellationToken ct = default)
            => Down<OrganizationPageDto>();

        public Task<OperatorResult<OrganizationDetailDto>> GetOrganizationAsync(Guid id, CancellationToken ct = default)
            => Down<OrganizationDetailDto>();

        /// <summary>
        /// Writes such as suspending fail the same way. Nothing is queued or stored for a later
        /// retry.
        /// </summary>
        public Task<OperatorResult<bool>> SuspendAsync(Guid id, string reason, CancellationToken ct = default)
            => Down<bool>();

        public Task<OperatorResult<bool>> ReactivateAsync(Guid id, CancellationToken ct = default)
            => Down<bool>();

        public Task<OperatorResult<bool>> RevokeDeviceAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default)
            => Down<bool>();

        public Task<OperatorResult<AuditPageDto>> AuditAsync(Guid? organizationId, string? action, int page, CancellationToken ct = default)
            => Down<AuditPageDto>();

        public Task<OperatorResult<CreatedBusinessDto>> CreateBusinessAsync(CreateBusinessInput input, CancellationToken ct = default)
            => Down<CreatedBusinessDto>();

        /// <summary>
        /// With this provider, the shown view models' LoadAsync methods stop at the failed
        /// PlansAsync call and never reach this one.
        /// </summary>
        public Task<OperatorResult<IssuingStatusDto>> IssuingStatusAsync(CancellationToken ct = default)
            => Down<IssuingStatusDto>();

        public Task<OperatorResult<IReadOnlyList<PlanDto>>> PlansAsync(CancellationToken ct = default)
            => Down<IReadOnlyList<PlanDto>>();

        public Task<OperatorResult<PlanDto>> SavePlanAsync(PlanInput plan, CancellationToken ct = default)
            => Down<PlanDto>();

        public Task<OperatorResult<bool>> DeletePlanAsync(Guid id, CancellationToken ct = default)
            => Down<bool>();

        public Task<OperatorResult<IReadOnlyList<IssuedLicenseDto>>> LicenseHistoryAsync(Guid organizationId, CancellationToken ct = default)
            => Down<IReadOnlyList<IssuedLicenseDto>>();

        public Task<OperatorResult<IssuedLicenseDto>> IssueLicenseAsync(Guid organizationId, IssueLicenseInput input, CancellationToken ct = default)
            => Down<IssuedLicenseDto>();

        public Task<OperatorResult<LocalLicenseDto>> IssueLocalLicenseAsync(LocalLicenseInput input, CancellationToken ct = default)
            => Down<LocalLicenseDto>();

        public Task<OperatorResult<BusinessUsersDto>> BusinessUsersAsync(Guid organizationId, CancellationToken ct = default)
            => Down<BusinessUsersDto>();

        public Task<OperatorResult<ProvisionedUserDto>> CreateBusinessUserAsync(Guid organizationId, CreateBusinessUserInput input, CancellationToken ct = default)
            => Down<ProvisionedUserDto>();

        public Task<OperatorResult<ProvisionedUserDto>> RestoreAdministratorAsync(Guid organizationId, RestoreAdministratorInput input, CancellationToken ct = default)
            => Down<ProvisionedUserDto>();
    }
}
