/*
 * Drives the screen that turns a request code read off a kiosk into a local license. LoadAsync
 * fills the plan list and the issuing status, and the form properties hold the operator's input.
 * IssueFromFormAsync folds that input and the grant editor into terms and passes them to
 * IssueAsync. Each async method sets IsBusy for its duration and resets it in finally. Issued
 * keeps only the result of the latest successful issue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.License;

namespace Valdarex.Ui.Core.Operator
{
    /// <summary>
    /// Ties a code read off a kiosk to a file the kiosk can be unlocked with.
    /// </summary>
    public sealed partial class OperatorLocalLicenseViewModel : OperatorViewModelBase
    {
        /// <summary>
        /// Changing Status raises notifications for IssuingOff and IssuingOffText, because both are
        /// computed from it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IssuingOff), nameof(IssuingOffText))]
        private IssuingStatusDto? _status;

        /// <summary>
        /// HasIssued is computed from Issued, so it is notified together with it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasIssued))] private LocalLicenseDto? _issued;
        [ObservableProperty] private IReadOnlyList<PlanDto> _plans = Array.Empty<PlanDto>();
        [ObservableProperty] private string _requestCode = string.Empty;
        [ObservableProperty] private string _formCustomer = string.Empty;
        [ObservableProperty] private Guid? _formPlanId;
        [ObservableProperty] private string _formDays = string.Empty;
        [ObservableProperty] private bool _formPerpetual;

        public OperatorLocalLicenseViewModel(IOperatorApi api, ILocalizationService loc) : base(api, loc) { }

        /// <summary>Whether the last <see cref="IssueAsync"/> left a license to copy.</summary>
        public bool HasIssued => Issued is not null;

        /// <summary>
        /// A null Status (not loaded yet, or its call failed) counts as not off. The warning
        /// therefore shows only when the server answered and reported not ready.
        /// </summary>
        public bool IssuingOff => Status is not null && !Status.Ready;

        /// <summary>
        /// Picks the key-invalid text for State "invalid" and the key-missing text for anything
        /// else, including a null Status. The server's Message is appended after a space only for
        /// "not_configured": for example, "not_configured" with Message "x" yields the missing-key
        /// text plus " x".
        /// </summary>
        public string IssuingOffText
            => Loc.Get(Status?.State == "invalid"
                ? "Str_Operator_License_KeyInvalid"
                : "Str_Operator_License_KeyMissing")
            + (Status?.State == "not_configured" && Status.Message is not null ? " " + Status.Message : string.Empty);

        public async Task LoadAsync(CancellationToken ct = default)
        {
            Clear();
            IsBusy = true;
            try
            {
                // Plans are fetched first. If that call fails, the status call is skipped and the
                // previous Status remains.
                var plans = await Api.PlansAsync(ct);
                if (!plans.Succeeded)
                {
                    Fail(plans.Error, plans.RetryAfterSeconds);
                    return;
                }

                Plans = plans.Value!;

                var status = await Api.IssuingStatusAsync(ct);
                // A failed status call does not put the view model in error. Status keeps its
                // earlier value.
                if (status.Succeeded) Status = status.Value;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Issues a license for a code read off the kiosk.</summary>
        /// <returns>False when the issuer refused, leaving what went wrong in <see cref="OperatorViewModelBase.Error"/>.</returns>
        public async Task<bool> IssueAsync(string requestCode, IssueLicenseInput terms, CancellationToken ct = default)
        {
            Clear();
            // Cleared before the call, so a failed attempt leaves HasIssued false instead of still
            // showing an earlier license.
            Issued = null;
            IsBusy = true;
            try
            {
                // A null code becomes an empty string. Only trimming happens here, and the terms
                // are passed through untouched.
                var issued = await Api.IssueLocalLicenseAsync(new LocalLicenseInput(requestCode?.Trim() ?? string.Empty, terms), ct);
                if (!issued.Succeeded)
                {
                    Fail(issued.Error, issued.RetryAfterSeconds);
                    return false;
                }

                Issued = issued.Value;
                return true;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Issues what the form now holds, typed or chosen.</summary>
        public Task<bool> IssueFromFormAsync(CancellationToken ct = default)
            => IssueAsync(RequestCode, OperatorLicenseInput.Terms(FormPlanId, FormCustomer, Grants.ToGrantsOrNull(), FormDays, FormPerpetual), ct);

        /// <summary>
        /// Created once on first access and then kept, so entries made in the grant editor survive
        /// repeated reads of this property.
        /// </summary>
        public GrantEditorViewModel Grants => _grantEditor ??= new GrantEditorViewModel(Loc);
        private GrantEditorViewModel? _grantEditor;
    }
}
