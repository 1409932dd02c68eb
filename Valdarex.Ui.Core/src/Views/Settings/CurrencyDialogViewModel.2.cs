/*
 * Drives an add-or-edit dialog for a single currency. Initialize must run first: it copies an
 * existing currency's values into the bound fields, or blanks them and remembers the organization
 * for a new one, then snapshots them. Confirm checks the fields, writes them into the existing or
 * a new entity, sets Result and raises RequestClose with true; Cancel raises it with false.
 */
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Settings;

public partial class CurrencyDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private Currency? _existing;   // null when adding

    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _symbol = string.Empty;
    [ObservableProperty] private bool _allowsTransfer;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;

    /// <summary>
    /// The confirmed result, for the caller to persist: a new entity when
    /// adding, or the same instance when editing.
    /// </summary>
    public Currency? Result { get; private set; }

    /// <summary>
    /// Code identifies the currency, so it can only be entered when adding.
    /// </summary>
    public bool IsCodeEditable => _existing is null;

    public CurrencyDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
    }

    public void Initialize(Guid organizationId, Currency? existing)
    {
        _existing = existing;
        Code = existing?.Code ?? string.Empty;
        Name = existing?.Name ?? string.Empty;
        Symbol = existing?.Symbol ?? string.Empty;
        AllowsTransfer = existing?.AllowsTransfer ?? false;
        // IsCodeEditable is computed from _existing, so it needs an explicit notification after
        // _existing changes.
        OnPropertyChanged(nameof(IsCodeEditable));
        if (existing is null)
            _pendingOrganizationId = organizationId;

        _snapshot = CurrentSnapshot();
    }

    // Captured after Initialize so the values it just loaded aren't themselves "unsaved changes".
    private (string Code, string Name, string Symbol, bool AllowsTransfer)? _snapshot;
    /// <summary>
    /// Set only when adding; Confirm stamps it onto the new currency.
    /// </summary>
    private Guid _pendingOrganizationId;

    private (string Code, string Name, string Symbol, bool AllowsTransfer) CurrentSnapshot()
        => (Code, Name, Symbol, AllowsTransfer);

    /// <summary>
    /// Before Initialize there is no snapshot, so this is false; tuple equality compares all four
    /// fields, so retyping a name back to its loaded value also gives false.
    /// </summary>
    public bool HasUnsavedChanges =>
        _snapshot is { } s && !s.Equals(CurrentSnapshot());

    [RelayCommand]
    private void Confirm()
    {
        // A blank or whitespace-only field keeps the dialog open and leaves Result unset.
        if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Symbol))
        {
            ErrorMessage = _loc.Get("Str_Common_NameRequired");
            HasError = true;
            return;
        }

        // Code is written only for a new currency, e.g. " usd " becomes "USD"; when editing, the
        // entity keeps its own Code.
        var currency = _existing ?? new Currency { OrganizationId = _pendingOrganizationId, Code = Code.Trim().ToUpperInvariant() };
        currency.Name = Name.Trim();
        currency.Symbol = Symbol.Trim();
        currency.AllowsTransfer = AllowsTransfer;
        // Result is set before RequestClose so the close handler can read it.
        Result = currency;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    public event Action<bool>? RequestClose;
}
