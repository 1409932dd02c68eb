/*
 * Backs an operator screen for one organization. LoadAsync fetches the organization detail, then
 * its issuing status, plans, license history, users and roles. Each action works on the
 * organization id that LoadAsync stored, so LoadAsync must run first. Every action calls Clear,
 * sets IsBusy, reports failures through Fail and refreshes the data only on success. The Form*
 * properties hold the input for the create-user, restore-admin and issue-license actions.
 */
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.License;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Operator;

public sealed partial class OperatorBusinessViewModel : OperatorViewModelBase
{
    /// <summary>
    /// Holds the result of the last create or restore. It is reset at the start of each of those
    /// actions, and by LoadAsync only when the organization changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProvisioned))]
    private ProvisionedUserDto? _provisioned;
    /// <summary>
    /// Localized hint saying whether Provisioned came from a create or a restore.
    /// </summary>
    [ObservableProperty] private string? _provisionedKind;
    public bool HasProvisioned => Provisioned is not null;

    /// <summary>
    /// Starts empty so bindings never see null. It is replaced only by a successful users fetch.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<BusinessUserDto> _users = Array.Empty<BusinessUserDto>();
    [ObservableProperty] private IReadOnlyList<string> _roleNames = Array.Empty<string>();

    [ObservableProperty] private string _formUserEmail = string.Empty;
    [ObservableProperty] private string _formUserName = string.Empty;
    [ObservableProperty] private string? _formUserRole;
    [ObservableProperty] private string _formAdminEmail = string.Empty;
    [ObservableProperty] private string _formAdminName = string.Empty;

    /// <summary>
    /// Builds the request from the bound form fields. The role may be null.
    /// </summary>
    public Task<bool> CreateUserFromFormAsync(CancellationToken ct = default) =>
        CreateUserAsync(new CreateBusinessUserInput(FormUserEmail, FormUserName, FormUserRole), ct);

    public Task<bool> RestoreAdministratorFromFormAsync(CancellationToken ct = default) =>
        RestoreAdministratorAsync(new RestoreAdministratorInput(FormAdminEmail, FormAdminName), ct);

    /// <summary>
    /// On failure it returns quietly, so Users and RoleNames keep their previous values. Callers
    /// get no error from it.
    /// </summary>
    private async Task LoadUsersAsync(Guid id, CancellationToken ct)
    {
        var users = await Api.BusinessUsersAsync(id, ct);
        if (!users.Succeeded)
        {
            return;
        }

        Users = users.Value.Users;
        RoleNames = users.Value.Roles;
    }

    public async Task<bool> CreateUserAsync(CreateBusinessUserInput input, CancellationToken ct = default)
    {
        // Provisioned is cleared before the call, so a failed attempt never leaves an earlier
        // account on screen.
        Clear();
        Provisioned = null;
        IsBusy = true;
        try
        {
            var outcome = await Api.CreateBusinessUserAsync(_id, input, ct);
            if (!outcome.Succeeded)
            {
                Fail(outcome.Error, outcome.RetryAfterSeconds);
                return false;
            }

            Provisioned = outcome.Value;
            ProvisionedKind = Loc.Get("Str_Operator_Users_CreatedHint");
            // The email and name fields are emptied only on success, so the user can fix the input
            // and retry after a failure. FormUserRole is left as it was.
            FormUserEmail = FormUserName = string.Empty;
        }
        finally
        {
            // IsBusy drops before the refresh below, and LoadUsersAsync never sets it again.
            IsBusy = false;
        }

        // Only the user list is reloaded after a create, not the whole organization.
        await LoadUsersAsync(_id, ct);
        return true;
    }

    public async Task<bool> RestoreAdministratorAsync(RestoreAdministratorInput input, CancellationToken ct = default)
    {
        Clear();
        Provisioned = null;
        IsBusy = true;
        try
        {
            var outcome = await Api.RestoreAdministratorAsync(_id, input, ct);
            if (!outcome.Succeeded)
            {
                Fail(outcome.Error, outcome.RetryAfterSeconds);
                return false;
            }

            Provisioned = outcome.Value;
            ProvisionedKind = Loc.Get("Str_Operator_Users_RestoredHint");
            FormAdminEmail = FormAdminName = string.Empty;
        }
        finally
        {
            IsBusy = false;
        }

        // A full reload with the same id. LoadAsync clears Provisioned only when the id changes,
        // so the restored account stays visible after the refresh.
        await LoadAsync(_id, ct);
        return true;
    }

    [ObservableProperty] private IReadOnlyList<PlanDto> _plans = Array.Empty<PlanDto>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentLicense))]
    private IReadOnlyList<IssuedLicenseDto> _history = Array.Empty<IssuedLicenseDto>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IssuingOff))]
    [NotifyPropertyChangedFor(nameof(IssuingOn))]
    [NotifyPropertyChangedFor(nameof(IssuingOffText))]
    private IssuingStatusDto? _issuingStatus;

    /// <summary>
    /// Created on first access to Grants and reused after that. Grant edits therefore carry over
    /// between issue attempts.
    /// </summary>
    private GrantEditorViewModel? _grantEditor;

    public GrantEditorViewModel Grants => _grantEditor ??= new GrantEditorViewModel(Loc);

    [ObservableProperty] private string? _issuedText;
    [ObservableProperty] private Guid? _formPlanId;
    [ObservableProperty] private string _formDays = string.Empty;
    [ObservableProperty] private bool _formPerpetual;

    /// <summary>
    /// FormDays is passed through as the raw text, together with the perpetual flag.
    /// Grants.ToGrantsOrNull supplies the grant terms.
    /// </summary>
    public Task<bool> IssueFromFormAsync(CancellationToken ct = default) =>
        IssueLicenseAsync(OperatorLicenseInput.Terms(FormPlanId, null, Grants.ToGrantsOrNull(), FormDays, FormPerpetual), ct);

    /// <summary>
    /// The first history entry flagged Current, or null when none is. It is re-raised whenever
    /// History changes.
    /// </summary>
    public IssuedLicenseDto? CurrentLicense => History.FirstOrDefault(h => h.Current);

    /// <summary>
    /// IssuingOff and IssuingOn are both false while IssuingStatus is null, for example before the
    /// status fetch succeeds.
    /// </summary>
    public bool IssuingOff => IssuingStatus is { Ready: false };
    public bool IssuingOn => IssuingStatus is { Ready: true };

    /// <summary>
    /// State "invalid" gives the KeyInvalid text, and any other state gives KeyMissing. The status
    /// Message is appended after a space only when State is "not_configured" and Message is
    /// non-null. For example, state "not_configured" with message "m" yields the KeyMissing text
    /// followed by " m".
    /// </summary>
    public string IssuingOffText =>
        Loc.Get(IssuingStatus?.State == "invalid" ? "Str_Operator_License_KeyInvalid" : "Str_Operator_License_KeyMissing")
        + (IssuingStatus is { State: "not_configured", Message: { } message } ? " " + message : string.Empty);

    /// <summary>
    /// The three fetches run in order, each on its own. A failed one leaves its property unchanged
    /// and does not stop the next.
    /// </summary>
    private async Task LoadLicensesAsync(Guid id, CancellationToken ct)
    {
        var status = await Api.IssuingStatusAsync(ct);
        if (status.Succeeded)
        {
            IssuingStatus = status.Value;
        }

        var plans = await Api.PlansAsync(ct);
        if (plans.Succeeded)
        {
            Plans = plans.Value;
        }

        var history = await Api.LicenseHistoryAsync(id, ct);
        if (history.Succeeded)
        {
            History = history.Value;
        }
    }

    public async Task<bool> IssueLicenseAsync(IssueLicenseInput terms, CancellationToken ct = default)
    {
        Clear();
        // IssuedText is cleared first, so a failure never shows the earlier success text.
        IssuedText = null;
        IsBusy = true;
        try
        {
            var outcome = await Api.IssueLicenseAsync(_id, terms, ct);
            if (!outcome.Succeeded)
            {
                Fail(outcome.Error, outcome.RetryAfterSeconds);
                return false;
            }

            IssuedText = Loc.Get("Str_Operator_License_Done");
        }
        finally
        {
            IsBusy = false;
        }

        await LoadAsync(_id, ct);
        return true;
    }

    [ObservableProperty] private OrganizationDetailDto? _detail;
    /// <summary>
    /// Stays Guid.Empty until LoadAsync is called. Every action and refresh uses it.
    /// </summary>
    private Guid _id;
    [ObservableProperty] private string _reason = string.Empty;

    public OperatorBusinessViewModel(IOperatorApi api, ILocalizationService loc) : base(api, loc)
    {
    }

    public async Task LoadAsync(Guid id, CancellationToken ct = default)
    {
        // Switching organizations drops the other organization's provisioned account. Reloading
        // the same id keeps it.
        if (id != _id)
        {
            Provisioned = null;
        }

        _id = id;
        Clear();
        IsBusy = true;
        try
        {
            var outcome = await Api.GetOrganizationAsync(id, ct);
            if (!outcome.Succeeded)
            {
                // A failed organization fetch skips the license and user loads. Detail and those
                // lists keep their previous contents.
                Fail(outcome.Error, outcome.RetryAfterSeconds);
                return;
            }

            Detail = outcome.Value;
            // Runs inside the try, so IsBusy stays true until the license and user data are loaded
            // too.
            await LoadLicensesAsync(id, ct);
            await LoadUsersAsync(id, ct);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public Task SuspendAsync(CancellationToken ct = default) =>
        ActAsync(() => Api.SuspendAsync(_id, Reason, ct), ct);

    public Task ReactivateAsync(CancellationToken ct = default) =>
        ActAsync(() => Api.ReactivateAsync(_id, ct), ct);

    public Task RevokeDeviceAsync(Guid deviceId, CancellationToken ct = default) =>
        ActAsync(() => Api.RevokeDeviceAsync(_id, deviceId, ct), ct);

    private async Task ActAsync(Func<Task<OperatorResult<bool>>> action, CancellationToken ct)
    {
        Clear();
        IsBusy = true;
        try
        {
            var outcome = await action();
            // AlreadyInState counts as success. Suspending an already suspended organization, for
            // example, clears Reason and reloads instead of failing.
            if (!outcome.Succeeded && outcome.Error != OperatorError.AlreadyInState)
            {
                Fail(outcome.Error, outcome.RetryAfterSeconds);
                return;
            }

            // Reason is emptied only after success, so a failed suspend keeps the typed reason for
            // a retry.
            Reason = string.Empty;
        }
        finally
        {
            IsBusy = false;
        }

        // After the action, a full reload brings in the new status. A failure returns before this
        // point.
        await LoadAsync(_id, ct);
    }
}
