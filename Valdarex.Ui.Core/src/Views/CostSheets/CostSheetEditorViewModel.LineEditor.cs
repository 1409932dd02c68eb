/*
 * Handles the line-editing side of the cost sheet editor. It opens lines in a wide drawer, adds
 * new lines to the sheet, and implements the line editor's source callbacks: filling a working row
 * from a component sheet, a material or the product catalog, previewing one row's unit cost, and
 * creating materials. Every row fill sets fields inside working.Quiet and then calls LoadInputs
 * and Refresh. Catalog, resolver and calculator work runs while holding _gate. The same class also
 * tracks who prepared and approved the sheet, initializes a new sheet from its setup, and loads
 * tags. The _loadingParameters flag keeps programmatic value changes from requesting a
 * recalculation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    // =================== Renglones ===================

    /// <summary>Abre un renglon en el panel del editor; si el usuario lo quita, sale de la hoja.</summary>
    public async Task EditLineAsync(CostSheetLineRow row, string? focusField = null)
    {
        // Read-only sheets never open the drawer, so nothing can be edited or removed.
        if (IsReadOnly)
        {
            return;
        }

        // Passing false marks an existing row, while AddLineAsync passes true. The row itself is
        // handed to the editor, and the field to focus is passed through as InitialFocus.
        var vm = new CostSheetLineEditorViewModel(row, false, this, _loc)
        {
            InitialFocus = focusField
        };

        // A false result from the drawer returns early and leaves both the sheet and autosave
        // alone.
        if (!await _dialogs.ShowCustomDrawerAsync(vm.Title, vm, DrawerWidth.Wide))
        {
            return;
        }

        // If the user removed the line in the drawer, it leaves the sheet through the
        // ICostSheetRowHost implementation. Any other confirmed edit only requests an autosave.
        if (vm.Removed)
        {
            ((ICostSheetRowHost)this).RemoveRow(row);
        }
        else
        {
            RequestAutoSave();
        }
    }

    private async Task AddLineAsync(CostSheetLineRow row)
    {
        // The row joins Lines only after the drawer confirms, so a cancelled add leaves the sheet
        // unchanged.
        var vm = new CostSheetLineEditorViewModel(row, true, this, _loc);

        if (!await _dialogs.ShowCustomDrawerAsync(vm.Title, vm, DrawerWidth.Wide))
        {
            return;
        }

        Lines.Add(row);

        // Un renglon de componente alimenta el calculo.
        if (row.IsComponent)
        {
            RefreshExpenseReferences();
            RequestRecalculation();
        }

        // HasPricedMaterialLines is raised for every added line, not only components, since a
        // material line can change it too.
        OnPropertyChanged(nameof(HasPricedMaterialLines));
        RequestAutoSave();
    }

    // =================== Lo que resuelve el editor (costos) ===================

    /// <summary>Llena el renglon con el gasto base guardado en su hoja.</summary>
    async Task<string?> ICostSheetLineEditorSource.ApplyExpenseBaseAsync(
        CostSheetLineRow working, CostSheetMaterialOption option)
    {
        // Dos renglones que referencian la misma hoja sumarian su costo dos veces.
        var expenseBase = option.ComponentSheetId.HasValue;
        // linked is true when any line already in the sheet points at the same component sheet.
        var linked = expenseBase
            && Lines.Any(l => l.ComponentSheetId == option.ComponentSheetId);

        // Null is returned both here, with the row untouched, and after a successful fill. Only a
        // duplicate returns text: the localized message with the option's name.
        if (!expenseBase)
        {
            return null;
        }

        if (linked)
        {
            return string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_CostSheet_ExpensesAlreadyAdded"), option.Name);
        }

        // The gate is held across BuildComponentLine and the row update, so these do not
        // interleave with other source calls that take it.
        await _gate.WaitAsync();
        try
        {
            var component = BuildComponentLine(option);

            // The row becomes a manual ComponentSheet line. Its description, product, sheet and
            // quantity come from the built line, and exclusions, source id, adjustment, system
            // values and origin are cleared.
            working.Quiet(() =>
            {
                working.Type = CostSheetLineType.Component;
                working.TypeLabel = LabelOf(working.Type);
                working.Description = component.Description;
                working.ProductId = component.ProductId;
                working.ComponentSheetId = component.ComponentSheetId;
                working.ExcludedBaseLineIds = null;
                // The version text is the localized short format applied to option.SheetVersion.
                working.ComponentVersionText = string.Format(CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_VersionShort"), option.SheetVersion);
                working.Quantity = component.Quantity;
                working.Source = CostSheetLineSource.Manual;
                working.SourceId = null;
                working.IsAdjusted = false;
                working.SystemValues = null;
                working.OriginText = string.Empty;
            });

            working.LoadInputs();
            working.Refresh();
        }
        finally
        {
            _gate.Release();
        }

        return null;
    }

    /// <summary>Llena el renglon con el material elegido y su costo vigente.</summary>
    async Task ICostSheetLineEditorSource.ApplyMaterialAsync(
        CostSheetLineRow working, CostSheetMaterialOption material, bool asPurchase)
    {
        // The gate covers both branches, including the awaited BuildMaterialLineAsync, and is
        // released in finally even when a branch returns early.
        await _gate.WaitAsync();
        try
        {
            // Un material con hoja propia, si no entra como compra, queda como
            // renglon de componente y suma su hoja.
            if (!asPurchase && AsComponent(material))
            {
                var component = BuildComponentLine(material);

                working.Quiet(() =>
                {
                    working.Type = CostSheetLineType.Component;
                    working.TypeLabel = LabelOf(working.Type);
                    working.Description = component.Description;
                    working.ProductId = component.ProductId;
                    working.ComponentSheetId = component.ComponentSheetId;
                    working.ExcludedBaseLineIds = null;
                    working.ComponentVersionText = string.Format(CultureInfo.CurrentCulture,
                        _loc.Get("Str_CostSheet_VersionShort"), material.SheetVersion);

                    // La unidad y los precios del material no aplican a una hoja: se limpian.
                    working.UnitOfMeasureId = null;
                    working.SelectedUnit = null;
                    working.UnitPrice = null;
                    working.PackagePrice = null;
                    working.PackageContent = null;
                    // A positive quantity already on the row is kept, and null, zero or negative
                    // becomes 1. For example, 2.5 stays 2.5 and 0 becomes 1, unlike
                    // ApplyExpenseBaseAsync, which takes the built line's quantity.
                    working.Quantity = working.Quantity is { } q && q > 0
                        ? working.Quantity : 1m;
                    working.Source = CostSheetLineSource.Manual;
                    working.SourceId = null;
                    working.IsAdjusted = false;
                    working.SystemValues = null;
                    working.OriginText = string.Empty;
                });

                working.LoadInputs();
                working.Refresh();
                return;
            }

            // Material: se valora por su producto.
            var (line, system, origin) =
                await BuildMaterialLineAsync(material);

            // BuildMaterialLineAsync supplies the line values, the system values and the origin
            // text. The row becomes a Material line sourced from material.Id, takes the built unit
            // price, and has its package price and content cleared.
            working.Quiet(() =>
            {
                working.Type = CostSheetLineType.Material;
                working.TypeLabel = LabelOf(working.Type);
                // Un material no conserva la hoja de componente anterior.
                working.ComponentSheetId = null;
                working.ExcludedBaseLineIds = null;
                working.ComponentVersionText = string.Empty;
                working.PartsText = string.Empty;
                working.Description = line.Description;
                working.ProductId = line.ProductId;
                working.UnitOfMeasureId = line.UnitOfMeasureId;
                // SelectedUnit stays null when the built unit id is not in Units.
                working.SelectedUnit = Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId);
                working.CurrencyId = line.CurrencyId;
                working.CurrencyCode = CodeOf(line.CurrencyId);
                working.UnitPrice = line.UnitPrice;
                working.PackagePrice = null;
                working.PackageContent = null;
                working.Source = CostSheetLineSource.Purchase;
                working.SourceId = material.Id;
                working.IsAdjusted = false;
                working.SystemValues = system;
                working.OriginText = origin;
            });

            working.LoadInputs();
            working.Refresh();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Llena precio y contenido del empaque desde el catalogo del producto cuando
    /// el renglon todavia no trae ninguno.
    /// </summary>
    async Task<bool> ICostSheetLineEditorSource.PrefillVariableContentAsync(CostSheetLineRow working)
    {
        // Returns false without touching the row unless it has a product and a selected unit, and
        // no package price or content either as a value or as typed input text.
        if (working.ProductId is not { } productId
            || working.SelectedUnit is not { } lineUnit
            || !(working.PackagePrice is null && working.PackageContent is null
                && working.PackagePriceInput.Length == 0
                && working.PackageContentInput.Length == 0))
        {
            return false;
        }

        await _gate.WaitAsync();
        try
        {
            // When the product is not found, or has no unit in Units, productUnit is null and the
            // content check below fails.
            var product = await _products.GetByIdAsync(productId);
            var productUnit = product?.UnitOfMeasureId is { } id
                ? Units.FirstOrDefault(u => u.Id == id)
                : null;

            // La cantidad que el producto trae en su unidad, solo cuando la unidad
            // base de esa unidad es la del renglon.
            decimal? content = product is not null
                && ProductContent.RequiresContent(productUnit)
                && productUnit!.BaseUnitId == lineUnit.Id
                    ? ProductContent.BaseQuantityPerUnit(product, productUnit!)
                    : null;

            // For example, a product unit whose base unit is not the line's unit yields null
            // content, so nothing is prefilled.
            if (content is null)
            {
                return false;
            }

            // The cost comes from the resolver using the organization and the sheet's formula. A
            // null, zero or negative cost leaves the row as it is.
            var cost = await _costResolver.ResolveAsync(_session.OrganizationId, productId, _formula);
            if (cost is null or <= 0m)
            {
                return false;
            }

            // Only the input texts are written, with up to four decimals in the current culture,
            // so 3.14159 becomes 3.1416. The currency is set to the base currency, and this is the
            // only path that returns true.
            working.Quiet(() =>
            {
                working.CurrencyId = _baseCurrencyId;
                working.CurrencyCode = CodeOf(_baseCurrencyId);
                working.PackagePriceInput = cost.Value.ToString("0.####", CultureInfo.CurrentCulture);
                working.PackageContentInput = content.Value.ToString("0.####", CultureInfo.CurrentCulture);
            });
            working.Refresh();
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Calcula con el motor el costo unitario de un renglon suelto, sobre una copia
    /// de la hoja, sin sumarlo a la que se esta editando.
    /// </summary>
    async Task<string> ICostSheetLineEditorSource.PreviewUnitCostAsync(CostSheetLineRow working)
    {
        // The preview sheet's lines are replaced by the working row alone, so the calculation
        // covers only this row and the edited sheet's Lines stay untouched.
        var preview = BuildPreviewSheet();
        preview.Lines.Clear();
        preview.Lines.Add(LineOf(working, preview.Id, preview.BaseCurrencyId, 0, keepRowId: true));

        // The gate is taken only around the calculation, after the preview sheet is built.
        await _gate.WaitAsync();
        try
        {
            var summary = await _calculator.CalculateAsync(preview, _formula);
            // The result is matched by working.Id, so it is found only if the calculated line
            // carries the row's id.
            var line = summary.Lines.FirstOrDefault(l => l.LineId == working.Id);
            // A missing line shows "—", and so does an InvalidOperationException from the
            // calculator. Otherwise the base-currency unit cost shows with two decimals, so 1234.5
            // shows as 1,234.50 in en-US.
            return line is null ? "—" : line.UnitCostInBaseCurrency.ToString("N2", CultureInfo.CurrentCulture);
        }
        catch (InvalidOperationException)
        {
            return "—";
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Crea el material en el catalogo y lo deja elegido para el renglon.</summary>
    async Task<CostSheetMaterialOption> ICostSheetLineEditorSource.CreateMaterialAsync(string name)
    {
        // The new product belongs to the session's organization and is created active.
        var product = new Product
        {
            OrganizationId = _session.OrganizationId,
            Name = name,
            // Un material creado desde la hoja queda como insumo.
            IsSupply = true,
            Active = true
        };

        await _products.SaveAsync(product);

        // The option is built from the product after SaveAsync, using its Id. It starts with an
        // average cost of 0 in the base currency and no component sheet, and is added to
        // Materials.
        var option = new CostSheetMaterialOption(
            product.Id, product.Name, true, 0m,
            _baseCurrencyId, CodeOf(_baseCurrencyId));

        Materials.Add(option);
        return option;
    }

    /// <summary>Alta, o edición de la posición, dejando el renglón elegido.</summary>
    void ICostSheetLineEditorSource.BeginPositionEdit(CostSheetLineRow target, string prefill, bool editing)
    {
        // The target is stored before any form opens. When editing a row with no SelectedPosition,
        // no form opens, but the target is still replaced.
        _positionTarget = target;

        if (editing)
        {
            if (target.SelectedPosition is { } current)
            {
                PositionForm.OpenForEdit(current);
            }
        }
        else
        {
            // A new position opens the form through OpenCommand, with the typed text as prefill.
            PositionForm.OpenCommand.Execute(prefill);
        }
    }

    // =================== Elaboró y Autorizó ===================

    /// <summary>Los usuarios que pueden firmar la hoja.</summary>
    public ObservableCollection<SigningUser> Signers { get; } = new();

    /// <summary>Indica si Elaboró y Autorizó son la misma persona.</summary>
    public bool SignersAreSamePerson =>
        SelectedPreparedBy is not null && SelectedApprovedBy is not null
        && SelectedPreparedBy.Id == SelectedApprovedBy.Id;

    /// <summary>
    /// Lo que la hoja guardó si es de solo lectura; el firmante elegido
    /// en cualquier otro caso.
    /// </summary>
    public string PreparedByText => SignerText(SelectedPreparedBy,
                                               _current?.PreparedByName, _current?.PreparedByPosition);
    /// <summary>
    /// Both texts go through SignerText, passing the selected signer and the stored name and
    /// position of _current, which may be null.
    /// </summary>
    public string ApprovedByText => SignerText(SelectedApprovedBy,
                                               _current?.ApprovedByName, _current?.ApprovedByPosition);

    private string SignerText(SigningUser? selected, string? storedName, string? storedPosition)
    {
        // A read-only sheet with a stored name shows that name, plus " · " and the position when
        // the position is not blank. Otherwise, including a read-only sheet with no stored name,
        // it shows the selected signer's label, or "—" when none is selected.
        if (IsReadOnly && !string.IsNullOrWhiteSpace(storedName))
        {
            return string.IsNullOrWhiteSpace(storedPosition)
                ? storedName : storedName + " · " + storedPosition;
        }

        return selected?.Label ?? "—";
    }

    /// <summary>
    /// Raises the three derived signer properties, and requests a recalculation only for user
    /// edits, not while parameters are being loaded.
    /// </summary>
    private void SignerEdited()
    {
        OnPropertyChanged(nameof(SignersAreSamePerson));
        OnPropertyChanged(nameof(PreparedByText));
        OnPropertyChanged(nameof(ApprovedByText));

        if (!_loadingParameters)
        {
            RequestRecalculation();
        }
    }

    /// <summary>
    /// The list is cleared first, so repeated loads do not duplicate active signing users.
    /// </summary>
    private async Task LoadSignersAsync()
    {
        Signers.Clear();
        foreach (var user in await _signingUsers.GetActiveAsync())
        {
            Signers.Add(user);
        }
    }

    private void LoadSigners(CostSheet sheet)
    {
        // The previous flag value is saved and restored, so a caller that already suppressed
        // recalculation keeps it suppressed after this returns.
        bool silent = _loadingParameters;
        _loadingParameters = true;

        try
        {
            // Each selection comes from ResolveSigner, given the stored user id, name and position.
            SelectedPreparedBy = ResolveSigner(sheet.PreparedByUserId, sheet.PreparedByName, sheet.PreparedByPosition);
            SelectedApprovedBy = ResolveSigner(sheet.ApprovedByUserId, sheet.ApprovedByName, sheet.ApprovedByPosition);
        }
        finally
        {
            _loadingParameters = silent;
        }

        // The notifications are raised after the flag is restored, once for both signers.
        OnPropertyChanged(nameof(SignersAreSamePerson));
        OnPropertyChanged(nameof(PreparedByText));
        OnPropertyChanged(nameof(ApprovedByText));
    }

    private static CostSheetSigner? SignerOf(SigningUser? user) =>
        user is null ? null : new CostSheetSigner(user.Id, user.Name, user.JobTitle);

    private void ReadSignersInto(CostSheet sheet)
    {
        if (IsReadOnly)
        {
            // Una hoja de solo lectura conserva los firmantes que guardó.
            return;
        }

        // SignerOf turns a missing selection into a null signer before CostSheetSigners.Apply
        // writes both to the sheet.
        CostSheetSigners.Apply(sheet, SignerOf(SelectedPreparedBy), SignerOf(SelectedApprovedBy));
    }

    private void DefaultSigners(CostSheet fresh)
    {
        // Each role takes the configured default user when that user is in Signers. Otherwise it
        // falls back to the current user, and to null if the current user is not listed either.
        var me = Signers.FirstOrDefault(s => s.Id == _session.UserId);
        var preparedBy = Signers.FirstOrDefault(s => s.Id == _defaults.PreparedByUserId) ?? me;
        var approvedBy = Signers.FirstOrDefault(s => s.Id == _defaults.ApprovedByUserId) ?? me;

        CostSheetSigners.Apply(fresh, SignerOf(preparedBy), SignerOf(approvedBy));
    }

    // =================== Hoja nueva ===================

    /// <summary>
    /// Arranca una hoja nueva con lo elegido en el alta: guarda la actividad y el
    /// volumen mensual como valores por defecto, arma el borrador, lo calcula, lo
    /// guarda y le liga sus etiquetas.
    /// </summary>
    public async Task InitializeForNewAsync(NewSheetSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);

        _productId = setup.ProductId;
        // With no product, the name is the localized unassigned label, and HasProduct is raised by
        // hand since it is not a generated property.
        ProductName = setup.ProductId is null
            ? _loc.Get("Str_CostSheets_Unassigned")
            : setup.ProductName;
        OnPropertyChanged(nameof(HasProduct));

        // IsLoading stays true for the whole sequence and is reset in finally, even if a step
        // throws.
        IsLoading = true;
        try
        {
            var current = await CostSheetDefaults.LoadAsync(_settings, _session.OrganizationId);
            // The activity default is written only when it differs from the stored one.
            if (current.Activity != setup.Activity)
            {
                await CostSheetDefaults.SaveActivityAsync(_settings, _session.OrganizationId, setup.Activity);
            }

            // El volumen del alta solo se vuelve el de por defecto si aun no habia uno.
            if (setup.MonthlyVolume is > 0m && current.MonthlyVolume is null)
            {
                await CostSheetDefaults.SaveMonthlyVolumeAsync(_settings, _session.OrganizationId, setup.MonthlyVolume);
            }

            // The order holds: currencies and formula load first, the draft is started and the
            // setup applied, products and product info load, and only then does the sheet
            // recalculate and save.
            await LoadCurrenciesAndFormulaAsync();
            StartNewDraft(setup.Name);
            Kind = setup.Kind;
            ApplySetup(setup);
            await ReloadVersionsAsync();
            await LoadProductsAsync();
            await RefreshProductHasLotAsync();
            await LoadProductInfoAsync();

            if (_productId.HasValue)
            {
                // A purchase cost line is attempted only when the sheet has a product.
                await TryAddPurchaseCostLineAsync();
            }

            await OpenSystemAsync();
            await RecalculateAsync();
            // The draft is saved before tags are linked, because the links use _current.Id.
            await SaveDraftAsync(true, false);

            // Tags are linked only when the setup lists some, a tag repository exists and a sheet
            // is current.
            if (setup.TagIds is { Count: > 0 } && _tagRepo is not null && _current is not null)
            {
                await _tagRepo.SetLinksAsync(_session.OrganizationId, _current.Id, setup.TagIds);
                await RefreshTagsAsync();
            }

            // Expenses sheets open on the Expenses tab, and all others open on Materials.
            CurrentTab = IsExpenses ? CostSheetTab.Expenses : CostSheetTab.Material;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplySetup(NewSheetSetup setup)
    {
        bool silent = _loadingParameters;
        _loadingParameters = true;

        try
        {
            foreach (var rate in SheetRates)
            {
                // Each sheet rate takes the setup's value for its currency only when positive, and
                // a missing or non-positive value leaves the input blank. Every rate is dated
                // today.
                rate.RateInput = setup.Rates.TryGetValue(rate.CurrencyId, out var value) && value > 0m
                    ? FormatNumber(value)
                    : string.Empty;
                rate.RateDate = Today();
            }
        }
        finally
        {
            _loadingParameters = silent;
        }

        // The rate summaries are raised once, after the flag is restored.
        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));

        if (setup.MarginPercent is { } margin)
        {
            // The margin applies whenever the setup has one, zero included, and is written through
            // Write outside the suppressed block.
            Write(() => MarginPercentInput = FormatNumber(margin));
        }

        // The monthly volume fills the input only for Expenses sheets and only when positive.
        if (setup.Kind is not (CostSheetKind.Product or CostSheetKind.Complement)
            && setup.MonthlyVolume is { } volume
            && volume > 0m)
        {
            MonthlyVolumeInput = FormatNumber(volume);
        }
    }

    /// <summary>
    /// Carga las etiquetas de la hoja abierta junto con las de su version
    /// publicada o, si la abierta ya no es borrador, las de su borrador.
    /// </summary>
    private async Task RefreshTagsAsync()
    {
        // With no open sheet, the tag list loads empty.
        if (_current is null)
        {
            await Tags.LoadAsync(Array.Empty<Guid>());
            return;
        }

        var ids = new List<Guid> { _current.Id };

        // A published version other than the open sheet adds its tags. Otherwise a non-draft open
        // sheet adds its draft's tags when one exists. A draft that is itself the published
        // version loads only its own tags.
        if (_published is { } published && published.Id != _current.Id)
        {
            ids.Add(published.Id);
        }
        else if (!_current.IsDraft
            && await _costSheets.GetDraftAsync(_current.ProductId, _current.Id) is { } draft)
        {
            ids.Add(draft.Id);
        }

        await Tags.LoadAsync(ids);
    }
}
