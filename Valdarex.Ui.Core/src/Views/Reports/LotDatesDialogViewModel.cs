/*
 * Loads one lot's dates from a product-control row into nullable date pickers, validates edits
 * with LotDateRules, and writes them through the lot-date service. Initialize must run before
 * Confirm. It sets the lot and product ids, the grouped flag, and the loaded values that both
 * HasUnsavedChanges and the entry-date test compare against. A failed check sets ErrorMessage and
 * HasError and keeps the dialog open. A passing check saves the lot, fills sibling lots when
 * grouped, then raises RequestClose with true, while Cancel raises it with false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Inventory;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Maps a failed <see cref="LotDateRules"/> check to the localization key that explains
/// it, so the dialog names exactly which relationship is wrong instead of a generic
/// "error".
/// </summary>
public static class LotDateMessages
{
    /// <summary>
    /// Any check value without its own key, Ok included, falls back to the generic error key.
    /// </summary>
    public static string KeyFor(LotDateCheck check) => check switch
    {
        LotDateCheck.ManufacturedInFuture => "Str_LotDates_ManufacturedInFuture",
        LotDateCheck.ManufacturedAfterExpiry => "Str_LotDates_ManufacturedAfterExpiry",
        LotDateCheck.EnteredInFuture => "Str_LotDates_EnteredInFuture",
        LotDateCheck.EnteredBeforeManufacture => "Str_LotDates_EnteredBeforeManufacture",
        _ => "Str_Common_Error",
    };
}

/// <summary>
/// Dates dialog for a lot. When the row groups more than one lot of its product, or
/// the caller asks for grouped mode, confirming also fills the missing dates of the
/// product's other lots.
/// </summary>
public sealed partial class LotDatesDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILotDateService _service;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private DateTime? _manufacturedOn;
    [ObservableProperty] private DateTime? _expiresOn;
    [ObservableProperty] private DateTime? _enteredOn;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;

    private Guid _lotId;
    /// <summary>
    /// Snapshot of the dates as loaded; HasUnsavedChanges and Confirm compare the live pickers
    /// against these.
    /// </summary>
    private DateTime? _origManufactured;
    private DateTime? _origExpires;
    private DateTime? _origEntered;
    private Guid _productId;
    private bool _grouped;

    public LotDatesDialogViewModel(ILotDateService service, ISessionService session,
        ILocalizationService loc)
    {
        _service = service;
        _session = session;
        _loc = loc;
    }

    /// <summary>Raised with the outcome: true = Saved, false = Canceled.</summary>
    public event Action<bool>? RequestClose;

    /// <summary>Editing a date rides on the inventory adjust grant.</summary>
    public bool CanEdit => _session.Can("inventory.adjust");

    /// <summary>True once any of the three pickers differs from what was loaded.</summary>
    public bool HasUnsavedChanges =>
        ManufacturedOn != _origManufactured
        || ExpiresOn != _origExpires
        || EnteredOn != _origEntered;

    public void Initialize(ProductControlRow row, bool grouped = false)
    {
        _lotId = row.LotId;
        _productId = row.ProductId;
        // Grouped mode also needs a real product id, because sibling filling works by product; a
        // row with LotCount 3 but Guid.Empty stays ungrouped.
        _grouped = (grouped || row.LotCount > 1) && row.ProductId != Guid.Empty;

        Title = row.Description;
        // The field and the snapshot get the same midnight value, so a freshly initialized dialog
        // reports no unsaved changes.
        _origManufactured = ManufacturedOn = row.ManufacturedOn?.ToDateTime(TimeOnly.MinValue);
        _origExpires = ExpiresOn = row.ExpiresOn?.ToDateTime(TimeOnly.MinValue);
        _origEntered = EnteredOn = row.EntryDate?.ToDateTime(TimeOnly.MinValue);
        // Clears any error left from an earlier use of this instance.
        ErrorMessage = string.Empty;
        HasError = false;
    }

    [RelayCommand]
    private async Task Confirm()
    {
        // The buttons and fields are the primary guard; this is defense in depth for a
        // code path that reaches the command without going through the disabled control.
        if (!CanEdit) return;

        // Any time part from the pickers is dropped; only the calendar day is checked and saved.
        var m = ManufacturedOn is { } mv ? DateOnly.FromDateTime(mv) : (DateOnly?)null;
        var e = ExpiresOn is { } ev ? DateOnly.FromDateTime(ev) : (DateOnly?)null;
        // One value of today is shared by the check, the save and the sibling fill, so all three
        // judge against the same day.
        var today = DateOnly.FromDateTime(LocalDay.Today);

        // The entry date is checked only when it was actually edited.
        var enteredChanged = EnteredOn != _origEntered;
        var e2 = EnteredOn is { } en2 ? DateOnly.FromDateTime(en2) : (DateOnly?)null;

        // The entry date goes to the check only when it was edited; otherwise null is passed in
        // its place.
        var check = LotDateRules.Check(m, e, today, enteredChanged ? e2 : null);
        if (check != LotDateCheck.Ok)
        {
            ErrorMessage = _loc.Get(LotDateMessages.KeyFor(check));
            HasError = true;
            return;
        }

        // Both the flag and the value are passed, because e2 alone cannot tell an untouched entry
        // date from one the user cleared.
        await _service.SetDatesAsync(_lotId, m, e, today, enteredChanged, e2);

        if (_grouped)
        {
            // Sibling lots of this product that lack a date get this one's value.
            await _service.FillMissingDatesForProductAsync(
                _session.OrganizationId, _productId, _lotId, m, e, today);
        }

        // Reached only when validation passed and both awaits completed.
        RequestClose?.Invoke(true);
    }

    [RelayCommand] private void Cancel() => RequestClose?.Invoke(false);
}
