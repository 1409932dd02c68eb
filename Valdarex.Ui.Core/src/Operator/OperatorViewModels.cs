using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Operator;

/// <summary>
/// The operator console's view-models — no wiring: the Maui/Web projects bind pages to
/// these, which only ever see structured outcomes from <see cref="IOperatorApi"/>, never a vendor
/// error string or an entitlement verb. Every failure surfaces a LANG_KEYS-resolved message.
/// </summary>
public abstract partial class OperatorViewModelBase : ObservableObject
{
    private readonly IOperatorApi api;
    private readonly ILocalizationService loc;

    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _sessionExpired;

    protected OperatorViewModelBase(IOperatorApi api, ILocalizationService loc)
    {
        this.api = api;
        this.loc = loc;
    }

    protected IOperatorApi Api => api;
    protected ILocalizationService Loc => loc;

    protected void Fail(OperatorError error, int? retryAfterSeconds = null)
    {
        SessionExpired = error == OperatorError.SessionExpired;
        ErrorText = error == OperatorError.None
            ? null
            : error == OperatorError.TooManyAttempts && retryAfterSeconds is int s
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, loc.Get("Str_Operator_Error_TooManyWait"), (int)Math.Ceiling(s / 60.0))
            : loc.Get("Str_Operator_Error_" + error);
    }

    protected void Clear()
    {
        ErrorText = null;
        SessionExpired = false;
    }
}

/// <summary>Password → (conditional TOTP enrolment) → TOTP, with a post-login recovery-code reveal.</summary>
public sealed partial class OperatorSignInViewModel : OperatorViewModelBase
{
    [ObservableProperty] private OperatorSignInStep _step = OperatorSignInStep.Password;

    [ObservableProperty] private string _email = string.Empty;

    [ObservableProperty] private string _password = string.Empty;

    [ObservableProperty] private string _code = string.Empty;

    [ObservableProperty] private string _recoveryCode = string.Empty;

    [ObservableProperty] private string? _secret;

    [ObservableProperty] private string? _otpAuthUri;

    [ObservableProperty] private string _challenge = string.Empty;

    /// <summary>Shown once at <c>RecoveryCodes</c> — never again, and never logged anywhere.</summary>
    [ObservableProperty] private IReadOnlyList<string> _recoveryCodes = Array.Empty<string>();

    public OperatorSignInViewModel(IOperatorApi api, ILocalizationService loc) : base(api, loc)
    {
    }

    public string? SessionKey { get; private set; }

    /// <summary>When the (in-memory) session expires.</summary>
    public DateTime? SessionExpiresAt { get; private set; }

    public async Task SubmitPasswordAsync(CancellationToken ct = default)
    {
        Clear();
        IsBusy = true;
        try
        {
            var result = await Api.StartSignInAsync(Email, Password, ct);
            if (!result.Succeeded)
            {
                Fail(result.Error, result.RetryAfterSeconds);
                return;
            }

            Challenge = result.Value.Challenge;
            Secret = result.Value.Secret;
            OtpAuthUri = result.Value.OtpAuthUri;
            Step = result.Value.Step == "enrol" ? OperatorSignInStep.Enrol : OperatorSignInStep.Totp;
            Password = string.Empty; // never linger in the VM after the one submission
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <param name="useRecoveryCode">One-time path — the consumed code is removed server-side ("lost my phone").</param>
    public async Task SubmitCodeAsync(bool useRecoveryCode = false, CancellationToken ct = default)
    {
        Clear();
        IsBusy = true;
        try
        {
            var result = await Api.VerifySignInAsync(
                Challenge,
                useRecoveryCode ? null : Code,
                useRecoveryCode ? RecoveryCode : null,
                ct);
            if (!result.Succeeded)
            {
                Fail(result.Error, result.RetryAfterSeconds);
                if (result.Error == OperatorError.ChallengeExpired)
                {
                    Step = OperatorSignInStep.Password; // the challenge is gone — back to password
                }

                return;
            }

            SessionKey = result.Value.SessionKey;
            SessionExpiresAt = result.Value.ExpiresAt;
            Code = RecoveryCode = string.Empty;
            if (result.Value.RecoveryCodes is { Count: > 0 } codes)
            {
                RecoveryCodes = codes;
                Step = OperatorSignInStep.RecoveryCodes;
            }
            else
            {
                Step = OperatorSignInStep.Done; // an existing ops user re-proving — nothing to show
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void AcknowledgeRecoveryCodes()
    {
        RecoveryCodes = Array.Empty<string>(); // drop them from memory once noted
        Step = OperatorSignInStep.Done;
    }
}

/// <summary>The businesses list — a paged search over the tenant registry, nothing mutated from here.</summary>
public sealed partial class OperatorBusinessesViewModel : OperatorViewModelBase
{
    public const int PageSize = 25;

    [ObservableProperty] private string _search = string.Empty;

    [ObservableProperty] private string _status = string.Empty;

    [ObservableProperty] private int _page = 1;

    [ObservableProperty] private int _total;

    [ObservableProperty] private IReadOnlyList<OrganizationSummaryDto> _items = Array.Empty<OrganizationSummaryDto>();

    public OperatorBusinessesViewModel(IOperatorApi api, ILocalizationService loc) : base(api, loc)
    {
    }

    public int PageCount => Math.Max(1, (int)Math.Ceiling(Total / (double)PageSize));

    public async Task LoadAsync(CancellationToken ct = default)
    {
        Clear();
        IsBusy = true;
        try
        {
            var result = await Api.ListOrganizationsAsync(Search, Status, Page, PageSize, ct);
            if (!result.Succeeded)
            {
                Fail(result.Error, result.RetryAfterSeconds);
                return;
            }

            Items = result.Value.Items;
            Total = result.Value.Total;
            OnPropertyChanged(nameof(PageCount));
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>The ops audit log. An EMPTY audit is ALLOWED — that is launch evidence ("no suspicious access"), not an error.</summary>
public sealed partial class OperatorAuditViewModel : OperatorViewModelBase
{
    [ObservableProperty] private Guid? _organizationId;

    [ObservableProperty] private string _action = string.Empty;

    [ObservableProperty] private int _page = 1;

    [ObservableProperty] private int _total;

    [ObservableProperty] private IReadOnlyList<AuditEntryDto> _items = Array.Empty<AuditEntryDto>();

    public OperatorAuditViewModel(IOperatorApi api, ILocalizationService loc) : base(api, loc)
    {
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        Clear();
        IsBusy = true;
        try
        {
            var result = await Api.AuditAsync(OrganizationId, Action, Page, ct);
            if (!result.Succeeded)
            {
                Fail(result.Error, result.RetryAfterSeconds);
                return;
            }

            Items = result.Value.Items;   // an honest, EMPTY audit renders as an empty list — not null, not an error
            Total = result.Value.Total;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
