using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Inventory;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// The Manufactured / Expires dialog over one product-control row. The gate is <c>inventory.adjust</c> -
/// the right to change the recorded figures of a lot. Without it the dialog stays read-only.
/// The dates are saved through <see cref="ILotDateService"/>.
/// </summary>
public sealed partial class LotDatesDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILotDateService _service;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private Guid _lotId;
    private DateTime? _origManufactured, _origExpires;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private DateTime? _manufacturedOn;

    [ObservableProperty]
    private DateTime? _expiresOn;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    public LotDatesDialogViewModel(ILotDateService service, ISessionService session, ILocalizationService loc)
    {
        _service = service;
        _session = session;
        _loc = loc;
        _title = string.Empty;
        _errorMessage = string.Empty;
    }

    public event Action<bool>? RequestClose;

    /// <summary>
    /// Gates the model's own Confirm. The right is checked here, not assumed from the route to the dialog.
    /// </summary>
    public bool CanEdit => _session.Can("inventory.adjust");

    public bool HasUnsavedChanges =>
        ManufacturedOn != _origManufactured || ExpiresOn != _origExpires;

    public void Initialize(ProductControlRow row)
    {
        _lotId = row.LotId;
        Title = row.Description;
        ManufacturedOn = _origManufactured = row.ManufacturedOn?.ToDateTime(TimeOnly.MinValue);
        ExpiresOn = _origExpires = row.ExpiresOn?.ToDateTime(TimeOnly.MinValue);
        ErrorMessage = string.Empty;
        HasError = false;
    }

    [RelayCommand]
    private async Task Confirm()
    {
        // Direct invocation of the command must not walk past the gate.
        if (!CanEdit)
            return;
        var manufactured = ManufacturedOn is { } m ? DateOnly.FromDateTime(m) : (DateOnly?)null;
        var expires = ExpiresOn is { } x ? DateOnly.FromDateTime(x) : (DateOnly?)null;
        // The local day, never DateTime.Today; LotDateRules carries the range check.
        var today = DateOnly.FromDateTime(LocalDay.Today);

        var check = LotDateRules.Check(manufactured, expires, today);
        if (check != LotDateCheck.Ok)
        {
            ErrorMessage = _loc.Get(LotDateMessages.KeyFor(check));
            HasError = true;
            return;
        }

        await _service.SetDatesAsync(_lotId, manufactured, expires, today);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

/// <summary>
/// The key for each client-side date rule, one place so the model and the page read the wording alike.
/// </summary>
public static class LotDateMessages
{
    public static string KeyFor(LotDateCheck check) => check switch
    {
        LotDateCheck.ManufacturedAfterExpiry => "Str_LotDates_ManufacturedAfterExpiry",
        LotDateCheck.ManufacturedInFuture => "Str_LotDates_ManufacturedInFuture",
        _ => "Str_Common_Error",
    };
}
