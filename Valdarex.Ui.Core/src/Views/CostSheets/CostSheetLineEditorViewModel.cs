using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// Editor de línea emergente: la fila trabaja sobre una COPIA; <see cref="CostSheetLineRow.CopyFrom"/> la vuelca
/// al pulsar Aceptar y <see cref="Working"/> se autodescarta al cerrar.
/// </summary>
public sealed partial class CostSheetLineEditorViewModel : ObservableObject, IDialogViewModel, ICostSheetRowHost
{
    private readonly CostSheetLineRow _original;
    private readonly ICostSheetLineEditorSource _source;
    private readonly ILocalizationService _loc;
    private bool _dirty;
    private bool _loading = true;

    public CostSheetLineEditorViewModel(
        CostSheetLineRow original, bool isNew, ICostSheetLineEditorSource source, ILocalizationService loc)
    {
        _original = original;
        _source = source;
        _loc = loc;
        IsNew = isNew;
        Working = original.Clone();
        Working.Host = this;
        Working.PropertyChanged += (_, e) =>
        {
            if (!_loading) { _dirty = true; }
            if (e.PropertyName is nameof(CostSheetLineRow.Type) or nameof(CostSheetLineRow.ComponentSheetId)
                or nameof(CostSheetLineRow.ProductId))
            {
                OnPropertyChanged(nameof(IsComponent));
                OnPropertyChanged(nameof(ShowIngredientFields));
                OnPropertyChanged(nameof(CanUsePurchasePrice));
                OnPropertyChanged(nameof(ComponentNote));
            }
            // Un producto de contenido variable medido en la unidad base toma su empaque del catálogo.
            if (!_loading && e.PropertyName is nameof(CostSheetLineRow.SelectedUnit))
            {
                source.Track(PrefillVariableContentAsync());
            }
        };
        Section = Working.Section;
        SelectedCurrency = source.Currencies.FirstOrDefault(c => c.Id == Working.CurrencyId);
        Title = isNew
            ? loc.Get(Section == CostSheetSection.Recipe ? "Str_CostSheet_LineTitleNewMaterial"
                : Section == CostSheetSection.Labor ? "Str_CostSheet_LineTitleNewSalary" : "Str_CostSheet_LineTitleNewExpense")
            : loc.Get(Section == CostSheetSection.Recipe ? "Str_CostSheet_LineTitleMaterial"
                : Section == CostSheetSection.Labor ? "Str_CostSheet_LineTitleSalary" : "Str_CostSheet_LineTitleExpense");
        MaterialForm = new InlineFormViewModel(async form =>
        {
            // El material nuevo se crea sin cantidad ni precio; el usuario los rellena.
            var created = await source.CreateMaterialAsync(form.Name.Trim());
            SelectedMaterial = created;
        });
        _loading = false;
    }

    /// <summary>Pide al host personalizado su cierre; <c>true</c> = confirmación.</summary>
    public event Action<bool>? RequestClose;

    /// <summary>Copia de trabajo editada por la vista.</summary>
    public CostSheetLineRow Working { get; }

    public bool IsNew { get; }

    /// <summary>Campo al que dar el foco tras la carga ("quantity"/"price"/"minutes"/"position"/"rowchoice").</summary>
    public string? InitialFocus { get; init; }

    /// <summary>Id wpfui del control al que hay que dar el foco al abrir.</summary>
    public string? InitialFocusId => InitialFocus switch
    {
        "quantity" => "line:quantity",
        "price" => "line:unitprice",
        "minutes" => "line:minutes",
        "position" => "line:position",
        "rowchoice" => "line:rowchoice",
        _ => null
    };

    public string Title { get; }

    public CostSheetSection Section { get; }

    // ---- Tipo de fila (secciones de materiales) ----
    public bool IsRecipe => Section == CostSheetSection.Recipe;
    public bool IsComponent => Working.IsComponent;

    /// <summary>En materiales de componente solo se edita el uso; los datos de adquisición no aplican.</summary>
    public bool ShowIngredientFields => IsRecipe && !IsComponent;

    /// <summary>La línea lleva un producto del catálogo cuyo precio de compra puede tomar.</summary>
    public bool CanUsePurchasePrice => IsRecipe && Working.ProductId is { } productId
        && _source.Materials.Any(m => !m.IsSheetOnly && m.Id == productId);

    public string ComponentNote => IsComponent
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_CostSheet_ComponentLinked"),
                Working.ComponentVersionText.Length > 0 ? Working.ComponentVersionText : "?")
        : string.Empty;

    // ---- Etiquetas por sección ----
    public bool IsLabor => Section == CostSheetSection.Labor;
    public bool IsExpense => Section == CostSheetSection.Expense;

    public ObservableCollection<Currency> Currencies => _source.Currencies;
    public ObservableCollection<UnitOfMeasure> Units => _source.Units;
    public ObservableCollection<JobPosition> Positions => _source.Positions;
    public ObservableCollection<ExpenseRowOption> ExpenseRowOptions => _source.ExpenseRowOptions;
    public ObservableCollection<CostSheetMaterialOption> Materials => _source.Materials;

    /// <summary>Hojas de gastos comunes que una línea de gasto puede tomar como base.</summary>
    public ObservableCollection<CostSheetMaterialOption> ExpenseBases => _source.ExpenseBases;

    public bool CanAddCommonExpenses => _source.CanAddCommonExpenses;

    /// <summary>Formulario inline para crear un material nuevo desde el editor.</summary>
    public InlineFormViewModel MaterialForm { get; }

    /// <summary>Formulario para crear/editar la categoría de puesto.</summary>
    public JobPositionFormViewModel PositionForm => _source.PositionForm;

    /// <summary><c>true</c> si el usuario eligió eliminar la línea.</summary>
    public bool Removed { get; private set; }

    public bool CanRemove => !IsNew && _original.CanRemove;

    public bool HasUnsavedChanges => _dirty;

    [ObservableProperty] private Currency? _selectedCurrency;

    [ObservableProperty] private CostSheetMaterialOption? _selectedMaterial;

    [ObservableProperty] private CostSheetMaterialOption? _selectedExpenseBase;

    [ObservableProperty] private string _errorMessage = string.Empty;

    // ---- Última compra e histórico (con reconocimiento de nombre) ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSuggestion))]
    private IngredientSuggestion? _suggestion;

    [ObservableProperty] private string _suggestionText = string.Empty;

    /// <summary>Formato de compra, p.ej. "units x 10 kg" (vacío si no hay).</summary>
    public string PackageUnitPriceText
    {
        get
        {
            if (Working.PackagePrice is not > 0m || Working.PackageContent is not > 0m) { return string.Empty; }
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            return string.Format(culture, _loc.Get("Str_CostSheet_PackageUnitPrice"),
                Working.PackagePrice!.Value.ToString("0.####", culture),
                Working.PackageContent!.Value.ToString("0.####", culture),
                (Working.UnitPrice ?? 0m).ToString("0.######", culture),
                Working.CurrencyCode);
        }
    }

    public bool HasSuggestion => Suggestion is not null;

    /// <summary>Al salir de la descripción: muestra la última compra (nombre idéntico) o el mejor parecido.</summary>
    public void CheckLastPrice()
    {
        Suggestion = null;
        SuggestionText = string.Empty;
        if (IsRecipe && Working.UnitPrice is > 0m) { return; } // ya tiene precio: no se ofrece.

        var suggestion = _source.SuggestIngredient(Working.Description);
        if (suggestion is null) { return; }

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var line = suggestion.Line;
        var cur = _source.Currencies.FirstOrDefault(c => c.Id == line.CurrencyId)?.Code ?? string.Empty;
        var unit = _source.Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId)?.Abbreviation ?? string.Empty;
        var price = (line.UnitPrice ?? 0m).ToString("0.######", culture);
        SuggestionText = (line.PackagePrice is > 0m && line.PackageContent is > 0m)
            ? string.Format(culture, _loc.Get("Str_CostSheet_IngredientLastPrice"),
                suggestion.SheetName, line.PackagePrice!.Value.ToString("N2", culture), cur,
                line.PackageContent!.Value.ToString("0.####", culture), unit, price)
            : string.Format(culture, _loc.Get("Str_CostSheet_IngredientLastPriceUnit"),
                suggestion.SheetName, price, cur, unit);
        Suggestion = suggestion;
    }

    /// <summary>Autorrellena con los datos de la <see cref="Suggestion"/>.</summary>
    [RelayCommand]
    private void UseSuggestion()
    {
        var suggestion = Suggestion;
        if (suggestion is null) { return; }

        var line = suggestion.Line;
        Working.Quiet(() =>
        {
            Working.PackagePrice = line.PackagePrice;
            Working.PackageContent = line.PackageContent;
            Working.UnitPrice = line.UnitPrice;
            Working.UnitOfMeasureId = line.UnitOfMeasureId;
            Working.SelectedUnit = _source.Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId);
        });
        Working.LoadInputs();
        SelectedCurrency = _source.Currencies.FirstOrDefault(c => c.Id == line.CurrencyId);
        Working.Refresh();
        _dirty = true;
        Suggestion = null;
        SuggestionText = string.Empty;
        OnPropertyChanged(nameof(PackageUnitPriceText));
    }

    void ICostSheetRowHost.RowEdited(CostSheetLineRow row)
    {
        OnPropertyChanged(nameof(PackageUnitPriceText));
        _source.Track(RefreshAmountAsync(row));
    }

    private async Task RefreshAmountAsync(CostSheetLineRow row)
    {
        try { row.UnitCostText = await _source.PreviewUnitCostAsync(row); }
        catch (InvalidOperationException) { }
    }

    /// <summary>La copia se edita cuando la hoja de la línea lo permite.</summary>
    bool ICostSheetRowHost.IsEditable => _original.Host?.IsEditable ?? true;

    void ICostSheetRowHost.RemoveRow(CostSheetLineRow row) { /* el editor trabaja sobre su copia */ }
    void ICostSheetRowHost.OpenRow(CostSheetLineRow row) { /* ya está abierta */ }

    void ICostSheetRowHost.OpenBase(CostSheetLineRow row)
    {
        if (row.ComponentSheetId is { } target) { _source.RequestOpenBase(target); }
    }

    void ICostSheetRowHost.ResetRow(CostSheetLineRow row)
    {
        var system = row.SystemValues;
        if (system is null) { return; }

        row.ApplySystem(system);
        SelectedCurrency = _source.Currencies.FirstOrDefault(c => c.Id == row.CurrencyId);
        OnPropertyChanged(nameof(PackageUnitPriceText));
    }

    void ICostSheetRowHost.CreatePosition(CostSheetLineRow row, string? prefill)
    {
        _source.BeginPositionEdit(row, prefill, editing: false);
    }

    void ICostSheetRowHost.EditPosition(CostSheetLineRow row)
    {
        _source.BeginPositionEdit(row, prefill: null, editing: true);
    }

    void ICostSheetRowHost.RowChosen(CostSheetLineRow row, OfficialRow? choice)
    {
        row.NeedsRowChoice = false;
    }

    [RelayCommand]
    private void Confirm()
    {
        ErrorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(Working.Description))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_ErrorDescriptionRequired");
            return;
        }
        // Operativa 20260719-02: en materiales cantidad y unidad deben rellenarse juntas.
        if (IsRecipe && !string.IsNullOrEmpty(Working.QuantityProblem))
        {
            ErrorMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_CostSheet_Missing_QuantityUnit"), Working.Description);
            return;
        }
        _original.CopyFrom(Working);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>El costo unitario pasa a ser el precio de compra de ese producto.</summary>
    [RelayCommand]
    private async Task UsePurchasePriceAsync()
    {
        if (Working.ProductId is not { } productId) { return; }
        var option = _source.Materials.FirstOrDefault(m => !m.IsSheetOnly && m.Id == productId);
        if (option is null) { return; }

        _dirty = true;
        await ApplyMaterialAsync(option, asPurchase: true);
        OnPropertyChanged(nameof(IsComponent));
        OnPropertyChanged(nameof(ShowIngredientFields));
        OnPropertyChanged(nameof(CanUsePurchasePrice));
    }

    [RelayCommand]
    private void OpenBase()
    {
        if (Working.ComponentSheetId is not { } target) { return; }
        RequestClose?.Invoke(false);
        _source.RequestOpenBase(target);
    }

    [RelayCommand]
    private void Remove()
    {
        if (!CanRemove) { return; }
        Removed = true;
        RequestClose?.Invoke(true);
    }

    partial void OnSelectedCurrencyChanged(Currency? value)
    {
        if (_loading || value is null) { return; }
        Working.CurrencyId = value.Id;
        Working.CurrencyCode = value.Code;
        _dirty = true;
        Working.Refresh();
        OnPropertyChanged(nameof(PackageUnitPriceText));
    }

    partial void OnSelectedMaterialChanged(CostSheetMaterialOption? value)
    {
        if (_loading || value is null) { return; }
        _dirty = true;
        _source.Track(ApplyMaterialAsync(value));
    }

    partial void OnSelectedExpenseBaseChanged(CostSheetMaterialOption? value)
    {
        if (_loading || value is null) { return; }
        _dirty = true;
        _source.Track(ApplyExpenseBaseAsync(value));
    }

    private async Task PrefillVariableContentAsync()
    {
        if (await _source.PrefillVariableContentAsync(Working)) { OnPropertyChanged(nameof(PackageUnitPriceText)); }
    }

    private async Task ApplyExpenseBaseAsync(CostSheetMaterialOption option)
    {
        // Solo un duplicado devuelve texto: la misma base ya está en la hoja.
        ErrorMessage = await _source.ApplyExpenseBaseAsync(Working, option) ?? string.Empty;
        OnPropertyChanged(nameof(PackageUnitPriceText));
    }

    private async Task ApplyMaterialAsync(CostSheetMaterialOption option, bool asPurchase = false)
    {
        ErrorMessage = string.Empty;
        if (option.IsDisabled && !asPurchase)
        {
            ErrorMessage = option.DisabledReason ?? string.Empty;
            return;
        }
        await _source.ApplyMaterialAsync(Working, option, asPurchase);
        // Recarga la tarjeta de precio y la divisa.
        SelectedCurrency = _source.Currencies.FirstOrDefault(c => c.Id == Working.CurrencyId);
        OnPropertyChanged(nameof(PackageUnitPriceText));
    }
}
