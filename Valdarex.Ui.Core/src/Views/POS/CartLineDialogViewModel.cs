using System.Globalization;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.POS;

/// <summary>
/// What the add/edit cart-line dialog is closed with. <see cref="Description"/>
/// and <see cref="UnitPrice"/> are only meaningful for standalone lines —
/// catalogued lines have fixed ones.
/// </summary>
public record CartLineDraft(string Description, decimal Quantity, decimal UnitPrice);

/// <summary>
/// The cart-line dialog: a catalogued line edits only its quantity; a
/// standalone one also edits its description and price. The same dialog adds
/// a new line or edits an existing one. Confirm validates and closes with a
/// <see cref="CartLineDraft"/> read from <see cref="Result"/>; Cancel closes.
/// </summary>
public partial class CartLineDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;

    public CartLineDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        _description = string.Empty;
        _quantity = 1m;
        _errorMessage = string.Empty;
        _currencyCode = string.Empty;
        _quantityLabel = string.Empty;
    }

    public event Action<bool>? RequestClose;

    /// <summary>Whether this is editing an existing line (vs adding a new one) —
    /// drives the dialog title on the standalone path.</summary>
    public bool IsEditing { get; private set; }

    /// <summary>The result when closed by Confirm; <c>null</c> when cancelled.</summary>
    public CartLineDraft? Result { get; private set; }

    /// <summary>Loads the dialog — a copy of <paramref name="existing"/>'s
    /// quantity (and, for standalone, description and price), or the defaults
    /// for a new line.</summary>
    public void Initialize(CartItem? existing, string currencyCode)
    {
        CurrencyCode = currencyCode;
        ErrorMessage = string.Empty;
        IsEditing = existing is not null;
        IsCatalogued = existing?.Product is not null;
        _unit = existing?.Product?.UnitOfMeasure;
        QuantityLabel = string.IsNullOrWhiteSpace(_unit?.Abbreviation)
            ? _loc.Get("Str_POS_LineQuantity")
            : string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_POS_LineQuantityWithUnit"), _unit!.Abbreviation);
        Description = existing?.Description ?? string.Empty;
        Quantity = existing?.Quantity ?? 1m;
        UnitPrice = existing?.UnitPrice ?? 0m;
        _snapshot = (Description, Quantity, UnitPrice);
    }

    private (string Description, decimal Quantity, decimal UnitPrice) CurrentSnapshot() =>
        (Description, Quantity, UnitPrice);

    /// <inheritdoc />
    public bool HasUnsavedChanges => _snapshot is { } s && !s.Equals(CurrentSnapshot());

    [RelayCommand]
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(Description))
        {
            ErrorMessage = _loc.Get("Str_POS_LineDescriptionRequired");
            return;
        }
        // The shared decimal rules: positive, limited precision — and for a
        // countable unit, whole-numbered.
        var check = QuantityRules.Check(Quantity, _unit, allowNegative: false);
        if (check != QuantityCheck.Ok)
        {
            ErrorMessage = check switch
            {
                QuantityCheck.MustBeWhole => _loc.Get("Str_Common_QuantityMustBeWhole"),
                QuantityCheck.TooPrecise => _loc.Get("Str_Common_QuantityTooPrecise"),
                _ => _loc.Get("Str_POS_LineQuantityRequired"),
            };
            return;
        }

        Result = new CartLineDraft(Description.Trim(), Quantity, UnitPrice);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    [ObservableProperty] private string _description;
    [ObservableProperty] private decimal _quantity;
    [ObservableProperty] private decimal _unitPrice;
    [ObservableProperty] private string _errorMessage;
    [ObservableProperty] private string _currencyCode;
    [ObservableProperty] private bool _isCatalogued;
    private UnitOfMeasure? _unit;

    [ObservableProperty] private string _quantityLabel;
    private (string Description, decimal Quantity, decimal UnitPrice)? _snapshot;
}
