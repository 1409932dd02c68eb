/*
 * Drives a multi-page wizard for creating a business: LoadAsync fetches plans and license-issuing
 * status, Next and Back move Step through the NewBusinessStep pages, and Check validates one page
 * at a time. CreateAsync re-validates every input page, builds the license terms and the request,
 * and on success stores the result and jumps to Done. Step, the form fields and Created are shared
 * state that the view binds to, and ErrorText and IsBusy come from the base class.
 */
using Valdarex.Ui.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Operator;

public sealed record CreatedBusinessDto(Guid OrganizationId, string Name, string Code, string AdministratorEmail, string TemporaryPassword, DateOnly? LicenseExpiresAt);

public sealed record CreateBusinessInput(string Name, IReadOnlyList<string> Currencies, string AdministratorName, string AdministratorEmail, IssueLicenseInput License);

public sealed partial class OperatorNewBusinessViewModel : OperatorViewModelBase
{
    public const int Steps = 5;
    [ObservableProperty]private NewBusinessStep _step = NewBusinessStep.Name;
    [ObservableProperty]private string _name = string.Empty;
    [ObservableProperty]private bool _useCup = true;
    [ObservableProperty]private bool _useUsd = true;
    [ObservableProperty]private string _administratorName = string.Empty;
    [ObservableProperty]private string _administratorEmail = string.Empty;
    [ObservableProperty]private Guid? _planId;
    [ObservableProperty]private string _days = string.Empty;
    [ObservableProperty]private bool _perpetual;
    [ObservableProperty]private IReadOnlyList<PlanDto> _plans = Array.Empty<PlanDto>();

    /// <summary>
    /// Raising change notifications for the two derived properties keeps the banner in sync
    /// whenever a new status is assigned.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IssuingOff)), NotifyPropertyChangedFor(nameof(IssuingOffText))]
    private IssuingStatusDto? _issuingStatus;

    [ObservableProperty]
    private CreatedBusinessDto? _created;

    public OperatorNewBusinessViewModel(IOperatorApi api, ILocalizationService loc) : base(api, loc) { }

    /// <summary>
    /// False while no status has been loaded, so the banner shows only after the server reports
    /// Ready as false.
    /// </summary>
    public bool IssuingOff => IssuingStatus?.Ready == false;

    /// <summary>
    /// State "invalid" picks the invalid-key text and any other state picks the missing-key text;
    /// the server message is appended only for "not_configured".
    /// </summary>
    public string IssuingOffText =>
        Loc.Get(IssuingStatus?.State == "invalid" ? "Str_Operator_License_KeyInvalid" : "Str_Operator_License_KeyMissing")
        + (IssuingStatus?.State == "not_configured" && IssuingStatus.Message is { } why ? $" {why}" : string.Empty);

    public static bool AllowsJoining(PlanDto plan) => plan.CanJoinComputers;

    /// <summary>
    /// Null both when no plan is chosen and when PlanId matches none of the loaded Plans.
    /// </summary>
    public PlanDto? SelectedPlan
        => PlanId is not { } id ? null : Plans.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Any supported code other than "CUP" is governed by UseUsd.
    /// </summary>
    public IReadOnlyList<string> Currencies => Valdarex.Ui.Core.Infrastructure.Data.NewBusinessSeed.SupportedCurrencies
        .Where(c => c == "CUP" ? UseCup : UseUsd).ToList();

    /// <summary>
    /// CUP wins whenever it is selected, so both boxes ticked gives "CUP", and USD alone gives
    /// "USD".
    /// </summary>
    public string BaseCurrency => Currencies.Count == 0 ? string.Empty : (Currencies.Contains("CUP") ? "CUP" : "USD");

    public bool NeedsRateWarning => Currencies.Count == 2;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        Clear();
        IsBusy = true;
        try
        {
            var plans = await Api.PlansAsync(ct);
            // A failed plan query returns before the status query, and a failed status query is
            // ignored, leaving IssuingStatus unchanged.
            if (!plans.Succeeded)
            {
                Fail(plans.Error, plans.RetryAfterSeconds);
                return;
            }
            Plans = plans.Value;

            var status = await Api.IssuingStatusAsync(ct);
            if (status.Succeeded)
                IssuingStatus = status.Value;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns null when the page is valid. On the License page, blank Days is accepted, and so is
    /// Days text for which Positive returns non-null.
    /// </summary>
    public string? Check(NewBusinessStep step) => step switch
    {
        NewBusinessStep.Name => Name.Trim().Length is 0 or > 120
            ? Loc.Get("Str_Operator_CreateBusiness_Error_Name") : null,
        NewBusinessStep.Currencies => Currencies.Count == 0
            ? Loc.Get("Str_Operator_CreateBusiness_Error_Currencies") : null,
        NewBusinessStep.Administrator => AdministratorName.Trim().Length == 0
            ? Loc.Get("Str_Operator_CreateBusiness_Error_AdminName")
            : !IsEmail(AdministratorEmail)
                ? Loc.Get("Str_Operator_CreateBusiness_Error_AdminEmail") : null,
        NewBusinessStep.License => SelectedPlan is not { } plan
            ? Loc.Get("Str_Operator_CreateBusiness_Error_Plan")
            : !AllowsJoining(plan)
                ? Loc.Get("Str_Operator_CreateBusiness_Error_PlanNoJoin")
                : Perpetual || Days.Trim().Length == 0 || OperatorLicenseInput.Positive(Days) is not null
                    ? null : Loc.Get("Str_Operator_CreateBusiness_Error_Days"),
        _ => null,
    };

    public static bool IsEmail(string? email)
        => System.Net.Mail.MailAddress.TryCreate(email?.Trim(), out var a) && a.Address == email!.Trim() && a.Host.Contains('.');

    public bool Next()
    {
        Clear();
        var failure = Check(Step);
        if (failure is not null)
        {
            ErrorText = failure;
            return false;
        }
        // At Done, Check returns null and Step stays put, so Next still returns true.
        if (Step < NewBusinessStep.Done)
            Step++;
        return true;
    }

    public void Back()
    {
        Clear();
        // Does nothing on the first page.
        if (Step is > NewBusinessStep.Name and <= NewBusinessStep.Done)
            Step--;
    }

    /// <summary>Create the business with its administrator and plan.</summary>
    public async Task<bool> CreateAsync(CancellationToken ct = default)
    {
        Clear();
        // Checks run in page order, and Step jumps to the first failing page so its error is shown
        // where it can be fixed.
        foreach (var step in new[] { NewBusinessStep.Name, NewBusinessStep.Currencies, NewBusinessStep.Administrator, NewBusinessStep.License })
        {
            var failure = Check(step);
            if (failure is not null)
            {
                Step = step;
                ErrorText = failure;
                return false;
            }
        }

        IsBusy = true;
        try
        {
            var license = OperatorLicenseInput.Terms(PlanId, customer: null, grants: null!,
                days: Perpetual ? null : Days, perpetual: Perpetual);
            var result = await Api.CreateBusinessAsync(new CreateBusinessInput(
                Name.Trim(), Currencies, AdministratorName.Trim(), AdministratorEmail.Trim(), license), ct);
            if (!result.Succeeded)
            {
                Fail(result.Error, result.RetryAfterSeconds);
                return false;
            }
            // Created carries the administrator's temporary password for the Done page.
            Created = result.Value;
            Step = NewBusinessStep.Done;
            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
