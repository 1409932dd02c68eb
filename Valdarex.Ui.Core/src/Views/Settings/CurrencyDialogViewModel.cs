/*
 * Fills a currency form from an existing entity or from blanks, and on Confirm either updates that
 * same instance or builds a new one for the organization passed to Initialize. Initialize must run
 * first so that the edit target, the organization and the change snapshot are set, and Result is
 * set only on a successful confirmation.
 */
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Localization;
using Valdarex.Sync;
using Valdarex.Catalog.Entities;

namespace Valdarex.Ui.Core.Views.Settings;

/// <summary>
/// ViewModel del diálogo de alta/edición de una moneda.
/// </summary>
public partial class CurrencyDialogViewModel : ObservableObject, IDialogViewModel
{
    public CurrencyDialogViewModel(ILocalizationService loc) : base()
    { _loc = loc; }
    private readonly ILocalizationService _loc;
    private Currency? _existing;

    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _symbol = string.Empty;
    [ObservableProperty] private bool _allowsTransfer;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;

    private (string Code, string Name, string Symbol, bool Transfer)? _snapshot;

    public event Action<bool>? RequestClose;

    /// <summary>El código no se puede cambiar de una moneda ya cargada.</summary>
    public bool IsCodeEditable => _existing is null;

    /// <summary>La entidad armada al confirmar. <see langword="null"/> si se canceló.</summary>
    public Currency? Result { get; private set; }

    public void Initialize(Guid organizationId, Currency? existing)
    {
        _existing = existing;
        Code = existing?.Code ?? string.Empty;
        Name = existing?.Name ?? string.Empty;
        Symbol = existing?.Symbol ?? string.Empty;
        AllowsTransfer = existing?.AllowsTransfer ?? false;
        // IsCodeEditable is computed from _existing rather than from an observable field, so its
        // change notification has to be raised by hand.
        OnPropertyChanged(nameof(IsCodeEditable));

        // Only a new currency needs the organization; when editing, the entity keeps its own.
        if (existing is null) _pendingOrganizationId = organizationId;
        _snapshot = CurrentSnapshot();
    }

    private (string Code, string Name, string Symbol, bool Transfer) CurrentSnapshot()
        => (Code, Name, Symbol, AllowsTransfer);

    /// <summary>True si se editó algo desde que se abrió.</summary>
    public bool HasUnsavedChanges => _snapshot is not null && _snapshot != CurrentSnapshot();

    [RelayCommand]
    private void Confirm()
    {
        // All three fields share one message key, so the error does not say which one is blank.
        if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(Name)
            || string.IsNullOrWhiteSpace(Symbol))
        {
            ErrorMessage = _loc.Get("Str_Common_NameRequired");
            HasError = true;
            return;
        }

        // An existing currency keeps its Code, matching IsCodeEditable, while a new one gets the
        // code trimmed and upper-cased, so " usd " becomes "USD".
        var currency = _existing ?? new Currency
        {
            OrganizationId = _pendingOrganizationId,
            Code = Code.Trim().ToUpperInvariant(),
        };
        // When editing, these writes change the entity passed to Initialize directly, so Result is
        // that same object.
        currency.Name = Name.Trim();
        currency.Symbol = Symbol.Trim();
        currency.AllowsTransfer = AllowsTransfer;

        Result = currency;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>Organización a la que se asigna una moneda recién creada.</summary>
    private Guid _pendingOrganizationId;
}
