using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using Valdarex.Audit;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Finance.Abstractions;
using System.Text.Json;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    private async Task RecalculateCoreAsync()
    {
        ErrorMessage = string.Empty;
        var preview = BuildPreviewSheet();
        try
        {
            var result = await _calculator.CalculateAsync(preview, _formula);
            _totalUnitCost = result.TotalUnitCost;
            TotalCostText = result.TotalUnitCost.ToString("N2", CultureInfo.CurrentCulture);
            DirectCostText = result.DirectUnitCost.ToString("N2", CultureInfo.CurrentCulture);
            AddedValueText = result.AddedValueUnitCost.ToString("N2", CultureInfo.CurrentCulture);
            if (result.SuggestedPrice is { } suggested)
            {
                var value = suggested;
                Write(() => SuggestedPriceInput = value.ToString("N2", CultureInfo.CurrentCulture));
            }
            foreach (var lineResult in result.Lines)
            {
                if (Lines.FirstOrDefault(r => r.Id
                        == lineResult.LineId) is { } row)
                    row.UnitCostText = lineResult.UnitCostInBaseCurrency
                        .ToString("N2", CultureInfo.CurrentCulture);
            }
            ApplyComponentResults(result, preview);
            _lastRows = result.Rows;
            await RefreshOfficialSectionAsync(result, preview);
            await RefreshAdjustedPriceAsync(result, preview);
            await RefreshDraftDifferenceAsync(preview);
            CalculatedPriceText = result.Rows.Price
                .ToString("N2", CultureInfo.CurrentCulture);
            SalePriceText = result.Rows.AdjustedPrice is { } salePrice
                ? salePrice.ToString("N2", CultureInfo.CurrentCulture) : "—";
        }
        catch (InvalidOperationException exception)
        {
            ErrorMessage = exception.Message;
            _totalUnitCost = 0;
            TotalCostText = "—";
            DirectCostText = "—";
            AddedValueText = "—";
            CalculatedPriceText = "—";
            SalePriceText = "—";
            OfficialRows.Clear();
            LaborSubtotalText = "—";
            VacationsText = "—";
            LaborTotalText = "—";
            UpdateLaborFixedRows();
            _lastRows = null;
            ClearAdjustedPrice();
        }
        await EnsureReuseLoadedAsync();
        UpdateMissing();
        UpdateSystemUpdates();
    }

    /// <summary>
    /// Paints the simulation: salary rows from the calculator first so
    /// the base and the simulated comparison share one source, then the
    /// printed sheet's numbering with the two-column presentation.
    /// </summary>
    private async Task RefreshOfficialSectionAsync(CostSheetCalculationResult result, CostSheet preview)
    {
        var simulated = result.Rows;
        await EnsureBaseRowsAsync();
        var culture = CultureInfo.CurrentCulture;
        LaborSubtotalText = simulated.SalarySubtotal.ToString("N2", culture);
        VacationsText = simulated.Vacations.ToString("N2", culture);
        LaborTotalText = simulated.DirectSalary.ToString("N2", culture);
        UpdateLaborFixedRows();
        OfficialRows.Clear();
        foreach (var line in OfficialSheetTable.Build(simulated, _baseRows,
                     preview.MarginPercent, _loc))
        {
            var key = ParamKeyOf(line.Number);
            var label = line.Label;
            OfficialRows.Add(new OfficialRowItem(line.Number, line.Label,
                OfficialSheetTable.Amount(line.Base), OfficialSheetTable.Amount(line.New),
                line.IsTotal)
            {
                ParamKey = key,
                ParamText = ParamTextOf(key),
                OpenCommand = key.Length > 0 && IsEditable
                    ? new RelayCommand(() => Track(OpenParamAsync(key, label))) : null
            });
        }
        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));
        OnPropertyChanged(nameof(VolumeDisplayText));
        OnPropertyChanged(nameof(UtilizationDisplayText));
    }

    private async Task EnsureBaseRowsAsync()
    {
        // The base is the version this sheet was branched from. A cost sheet
        // with no previous version has no base.
        var sourceId = _current?.PreviousVersionId;
        if (sourceId == _baseSheetId) return;
        _baseSheetId = sourceId;
        _baseRows = null;
        if (sourceId is not { } basis) return;
        var source = await _costSheets.GetByIdAsync(basis);
        if (source is null) return;
        try
        {
            _baseRows = (await _calculator.CalculateAsync(source, _formula)).Rows;
        }
        catch (InvalidOperationException) { /* base rows simply stay empty */ }
    }

    /// <summary>Compliance failures; empty when the sheet may be published.</summary>
    private List<(string Text, string Target)> ComplianceProblems()
    {
        var culture = CultureInfo.CurrentCulture;
        var problems = new List<(string Text, string Target)>();
        if (IsComplement) return problems;
        if (DecimalInput.TryParse(MarginPercentInput, out var margin)
            && !CostSheetChecks.MarginWithinReference(margin, _defaults.MaxProfitPercent))
        {
            problems.Add((string.Format(culture,
                    _loc.Get("Str_CostSheet_Missing_MarginAboveLimit"),
                    margin.ToString("0.##", culture),
                    _defaults.MaxProfitPercent.ToString("0.##", culture)),
                "margin"));
        }
        return problems;
    }

    private CostSheet BuildPreviewSheet()
    {
        var sheet = new CostSheet
        {
            OrganizationId = _session.OrganizationId,
            BaseCurrencyId = _baseCurrencyId,
            Name = string.IsNullOrWhiteSpace(Name) ? "preview" : Name,
            ProductId = _productId,
            PreviousVersionId = _current?.PreviousVersionId,
            VersionNumber = _current?.VersionNumber ?? 0,
            Status = _current?.Status ?? CostSheetStatus.Draft,
            PublishedAt = _current?.PublishedAt,
            Kind = Kind
        };
        if (!IsComplement && DecimalInput.TryParse(MarginPercentInput, out var margin))
            sheet.MarginPercent = margin;
        ReadParametersInto(sheet);
        foreach (var row in Lines)
            sheet.Lines.Add(LineOf(row, sheet.Id, sheet.BaseCurrencyId, sheet.Lines.Count,
                keepRowId: true));
        return sheet;
    }

    private static CostSheetLine LineOf(CostSheetLineRow row, Guid sheetId,
        Guid baseCurrencyId, int sortOrder, bool keepRowId)
    {
        var line = row.ToLine(sheetId, baseCurrencyId, sortOrder, keepRowId);
        // Kind and ingredient must agree whichever editor produced the
        // line; the saved line owns that invariant, not each editor.
        line.Normalize();
        return line;
    }

    private bool ValidateForSave()
    {
        ErrorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(Name)) { ErrorMessage = _loc.Get("Str_CostSheet_ErrorNameRequired"); return false; }
        if (Lines.Count == 0) { ErrorMessage = _loc.Get("Str_CostSheet_ErrorNoLines"); return false; }
        if (Lines.Any(l => l.Yield <= 0)) { ErrorMessage = _loc.Get("Str_CostSheet_ErrorYieldRequired"); return false; }
        if (Lines.Any(l => string.IsNullOrWhiteSpace(l.Description))) { ErrorMessage = _loc.Get("Str_CostSheet_ErrorDescriptionRequired"); return false; }
        return true;
    }

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task Save()
    {
        await WhenSavedAsync();
        if (!ValidateForSave()) return;
        IsLoading = true;
        try
        {
            var sheet = await SaveDraftAsync();
            StatusMessage = _loc.Get("Str_CostSheet_DraftSaved");
            Saved?.Invoke(sheet);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // Save and Publish first wait for a pending recalculation, so the rows
    // the grid shows are the ones that get saved.
    //
    // A draft is edited in place; a sheet that is not a draft gets a new
    // draft branched from it.
    private async Task<CostSheet> SaveDraftAsync(bool waitForIdle = true, bool confirmGuessedRows = true)
    {
        if (waitForIdle) await WhenIdleAsync();
        var built = new CostSheet
        {
            OrganizationId = _session.OrganizationId,
            Name = Name,
            ProductId = _productId,
            BaseCurrencyId = _baseCurrencyId,
            // A complement has no own margin; it prices on top of another.
            MarginPercent = !IsComplement
                && DecimalInput.TryParse(MarginPercentInput, out var margin) ? margin : null,
            Kind = Kind
        };
        ReadParametersInto(built);
        var order = 0;
        foreach (var row in Lines)
            built.Lines.Add(LineOf(row, built.Id, _baseCurrencyId, order++, keepRowId: false));
        var result = await _calculator.CalculateAsync(built, _formula);
        // A valid money value in the field is what the user asked for, and it
        // travels with the sheet; otherwise the calculated suggestion is kept.
        built.SuggestedPrice = !IsComplement
            && DecimalInput.TryParse(SuggestedPriceInput, out var suggested)
                ? suggested : result.SuggestedPrice;
        built.TotalCost = result.TotalUnitCost;
        var draft = _current;
        if (draft is not null && draft.IsDraft)
        {
            CostSheetVersioning.CopyContent(built, draft);
            draft.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            draft = new CostSheet
            {
                OrganizationId = _session.OrganizationId,
                Name = Name,
                ProductId = _productId,
                BaseCurrencyId = _baseCurrencyId,
                Status = CostSheetStatus.Draft,
                IsCurrent = false,
                VersionNumber = 0,
                PreviousVersionId = _current?.IsCurrent == true ? _current.Id : null,
                Kind = Kind
            };
            CostSheetVersioning.CopyContent(built, draft);
        }
        // A draft branched from a sheet that was not itself a draft carries
        // over that sheet's tags.
        var startsFromPublished = draft.PreviousVersionId is not null && _current is not null && !_current.IsDraft;
        await _costSheets.SaveAsync(draft);
        if (startsFromPublished && _tagRepo is not null)
            await _tagRepo.CopyLinksAsync(_session.OrganizationId,
                draft.PreviousVersionId!.Value, draft.Id);
        await RememberExpenseRowsAsync(confirmGuessedRows);
        await SaveSharedVolumeAsync();
        await _audit.LogAsync("cost_sheet.saved", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetDraftSaved"), Name), "CostSheet", draft.Id);
        if (_published is null && _current is not null && _current.IsCurrent)
            _published = _current;
        _current = draft;
        IsReadOnly = false;
        await RefreshTagsAsync();
        await ReloadVersionsAsync();
        NotifyDraftState();
        await RefreshDraftDifferenceAsync(BuildPreviewSheet());
        return draft;
    }

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task Publish()
    {
        await WhenSavedAsync();
        if (!ValidateForSave()) return;
        if (IsComplement) return;
        await WhenIdleAsync();
        UpdateMissing();
        // Blocking problems refuse; the rest are warnings named in a prompt.
        var blocking = ComplianceProblems();
        if (blocking is { Count: > 0 })
        {
            ErrorMessage = string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_CostSheet_PublishRefused"),
                string.Join(" ", blocking.Select(p => p.Text)));
            return;
        }
        var missing = Missing.Where(m => m.Level == CostSheetMissingLevel.Missing).ToList();
        if (missing.Count > 0)
        {
            var list = Environment.NewLine + string.Join(Environment.NewLine,
                missing.Take(8).Select(m => "- " + m.Text));
            if (!await _dialogs.ConfirmAsync(_loc.Get("Str_CostSheet_PublishMissingTitle"),
                    string.Format(CultureInfo.CurrentCulture,
                        _loc.Get("Str_CostSheet_PublishMissingMessage"), list),
                    _loc.Get("Str_CostSheet_Publish"))) return;
        }
        IsLoading = true;
        try
        {
            var draft = await SaveDraftAsync();
            await FreezeComplementsAsync(draft);
            var previous = _productId is { } productId
                ? await _costSheets.GetCurrentByProductAsync(productId)
                : draft.PreviousVersionId is Guid previousId
                  && await _costSheets.GetByIdAsync(previousId) is { IsCurrent: true } chained
                  ? chained : null;
            if (previous?.Id == draft.Id) previous = null;
            // Whatever currency the sheet prices in without a rate of its own
            // is fixed for good now, at today's rate into the company's.
            var systemRates = new Dictionary<Guid, decimal>();
            foreach (var onSystem in CostSheetRates.UsedWithoutFixedRate(draft))
            {
                try
                {
                    systemRates[onSystem] = await _exchange.GetCurrentRateAsync(
                        _session.OrganizationId, onSystem, _baseCurrencyId);
                }
                catch (InvalidOperationException)
                {
                    // No rate for this one yet: nothing to fix.
                }
            }
            var number = CostSheetVersioning.Publish(draft, previous, DateTime.UtcNow, systemRates,
                signerName: SignerOf(SelectedPreparedBy), approverName: SignerOf(SelectedApprovedBy));
            // Write down the numbers shown: the volume, the total cost and
            // the sale price.
            draft.MonthlyVolume = Volume();
            var result = await _calculator.CalculateAsync(draft, _formula);
            draft.TotalCost = result.TotalUnitCost;
            draft.SuggestedPrice = DecimalInput.TryParse(SuggestedPriceInput, out var price)
                ? price : result.SuggestedPrice;
            draft.UpdatedAt = DateTime.UtcNow;
            if (previous is not null)
            {
                previous.UpdatedAt = DateTime.UtcNow;
                await _costSheets.SaveAsync(previous);
            }
            await _costSheets.SaveAsync(draft);
            await _audit.LogAsync("cost_sheet.published", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetPublished"), Name, number), "CostSheet", draft.Id);
            var priced = await ApplyPriceToProductAsync(draft.SuggestedPrice);
            await LoadPublishedSheetsAsync();
            _current = draft;
            _published = draft;
            IsReadOnly = false;
            LoadRates(draft);
            StatusMessage = _loc.Get(priced ? "Str_CostSheet_PublishedAndPriced" : "Str_CostSheet_Published");
            await ReloadVersionsAsync();
            NotifyDraftState();
            await RefreshDraftDifferenceAsync(BuildPreviewSheet());
            Saved?.Invoke(draft);
            await new CostSheetCascadeRunner(_costSheets, _calculator, _dialogs, _loc,
                () => new CostSheetPrintPreparer(_costSheets, _calculator,
                    _products, _unitRepo, _currencies, _settings, _positionRepo),
                _printing, _tagRepo).RunAsync(draft, _defaults, _formula, initial: true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanDiscardDraft))]
    private async Task DiscardDraft()
    {
        var draft = _current;
        if (draft is null || !draft.IsDraft) return;
        if (!await _dialogs.ConfirmAsync(_loc.Get("Str_CostSheet_DiscardDraftTitle"),
                _loc.Get("Str_CostSheet_DiscardDraftMessage"), _loc.Get("Str_CostSheet_DiscardDraft"), danger: true)) return;
        IsLoading = true;
        try
        {
            await _costSheets.DiscardDraftAsync(draft);
            await _audit.LogAsync("cost_sheet.draft_discarded", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetDraftDiscarded"), draft.Name), "CostSheet", draft.Id);
            if (_published is { } previousPublished)
            {
                await LoadVersionAsync(previousPublished);
                await ReloadVersionsAsync();
                await OpenSystemAsync();
                await RecalculateAsync();
                StatusMessage = _loc.Get("Str_CostSheet_DraftDiscarded");
            }
            else Closed?.Invoke();
        }
        finally { IsLoading = false; }
    }

    private bool CanDiscardDraft() => _current is { } draft && draft.IsDraft && IsEditable && !IsComplement;

    [RelayCommand]
    private void Close() => Closed?.Invoke();

    /// <summary>
    /// Print is a shortcut: it never asks a question it does not have to.
    /// With a missing item it asks; with none it prints straight away.
    /// </summary>
    [RelayCommand]
    private async Task Print()
    {
        ErrorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(Name)) { ErrorMessage = _loc.Get("Str_CostSheet_ErrorNameRequired"); return; }
        await WhenIdleAsync();
        UpdateMissing();
        var missing = Missing.Where(m => m.Level == CostSheetMissingLevel.Missing).ToList();
        if (missing.Count > 0)
        {
            var list = Environment.NewLine + string.Join(Environment.NewLine,
                missing.Take(8).Select(m => "- " + m.Text));
            if (!await _dialogs.ConfirmAsync(_loc.Get("Str_CostSheet_PrintMissingTitle"),
                    string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_PrintMissingMessage"), list),
                    _loc.Get("Str_Common_Print"))) return;
        }
        var sheet = BuildPreviewSheet();
        CostSheetPrintInput input;
        try
        {
            var preparer = new CostSheetPrintPreparer(_costSheets, _calculator,
                _products, _unitRepo, _currencies, _settings, _positionRepo);
            input = await preparer.PrepareAsync(sheet, _session.OrganizationId, _formula, string.IsNullOrEmpty(ProductName) || !HasProduct ? null : ProductName);
        }
        catch (InvalidOperationException exception)
        {
            ErrorMessage = exception.Message;
            return;
        }
        _printing.Print(CostSheetPrintDocumentBuilder.Build(input, _loc),
            _loc.Get("Str_CostSheet_DialogTitle"));
        if (_current is { Status: CostSheetStatus.Published } printed)
        {
            var preparer = new CostSheetPrintPreparer(_costSheets, _calculator,
                _products, _unitRepo, _currencies, _settings, _positionRepo);
            await preparer.MarkPrintedAsync(printed.Id, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// The sheet's sale price becomes the product's price in the base
    /// currency; prices in other currencies are kept. Returns whether a
    /// price was written.
    /// </summary>
    private async Task<bool> ApplyPriceToProductAsync(decimal? suggestedPrice)
    {
        if (_productId is not { } productId || suggestedPrice is not { } price || price <= 0) return false;
        var prices = (await _products.GetPricesAsync(productId))
            .Where(p => p.CurrencyId != _baseCurrencyId).ToList();
        prices.Add(new ProductPrice
        {
            ProductId = productId, CurrencyId = _baseCurrencyId, Price = price
        });
        await _products.SavePricesAsync(productId, prices);
        await _audit.LogAsync("product.price_from_cost_sheet", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_PriceFromCostSheet"), ProductName, price),
            "Product", productId);
        return true;
    }

    private void RequestFocus(string key) => FocusRequested?.Invoke(key);

    public bool IsDraft => _current is null || _current.IsDraft;
    public bool HasSavedDraft => _current is { } draft && draft.IsDraft && !IsComplement;
    public Guid? OpenSheetId => _current?.Id;

    /// <summary>Whether the screen holds anything the version does not.</summary>
    public bool HasUnpublishedChanges => UnpublishedSummary.Length > 0;

    public string VersionHeaderText => _current is null || _current.IsDraft
        ? _loc.Get("Str_CostSheet_VersionDraft")
        : IsComplement
            ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_ComplementVersionInUse"), _current.VersionNumber)
            : _current.PublishedAt is { } published
                ? $"{string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_VersionCurrent"), _current.VersionNumber)} · {LocalDay.ToLocal(published):d}"
                : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_VersionCurrent"), _current.VersionNumber);

    private void NotifyDraftState()
    {
        OnPropertyChanged(nameof(IsDraft));
        OnPropertyChanged(nameof(HasSavedDraft));
        OnPropertyChanged(nameof(VersionHeaderText));
        OnPropertyChanged(nameof(HasSheetRates));
        DiscardDraftCommand.NotifyCanExecuteChanged();
    }

}
