/*
 * Turns the editor's rows and inputs into cost sheet drafts, publishes a draft as the numbered
 * current version, restores archived versions, prints sheets and offers a published price to the
 * product catalog. Publish drives most of it: it waits for pending saves, checks compliance and
 * missing data, calls SaveDraftAsync, then demotes a stray current version, collects system
 * exchange rates, numbers and freezes the draft, applies the price and re-costs dependent sheets.
 * _current holds the sheet shown in the editor and _published the base used for the
 * unpublished-changes summary. _loadingParameters mutes edit handlers while rates are being filled
 * in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Audit;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.CostSheets;

/* The editor opens the current published version. Saving never changes it:
   an open draft is updated in place, anything else forks a new draft that
   points back at the current version. While the draft exists, the product
   keeps pointing at its base. Publishing numbers the draft and makes it
   current. */
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>
    /// Every path that completes returns the persisted draft. The editor state is first captured in
    /// a scratch sheet, calculated, and only then copied into the draft that is saved.
    /// </summary>
    private async Task<CostSheet?> SaveDraftAsync(bool waitForIdle = true,
        bool confirmGuessedRows = true)
    {
        // Passing false skips the wait, so the snapshot takes the rows exactly as they stand.
        if (waitForIdle)
            await WhenIdleAsync();

        // This scratch sheet is never saved itself; its content is copied into the draft below.
        // Margin is kept only on product sheets, and an empty or unparseable input gives null
        // rather than zero.
        var built = new CostSheet
        {
            OrganizationId = _session.OrganizationId,
            Name = Name,
            ProductId = _productId,
            BaseCurrencyId = _baseCurrencyId,
            MarginPercent = IsProductSheet
                ? DecimalInput.TryParse(MarginPercentInput, out var margin) ? margin : null
                : null,
            Kind = Kind
        };
        ReadParametersInto(built);
        // Rows get consecutive sequence numbers in the order they appear in Lines, so three rows
        // are saved as 0, 1 and 2.
        var seq = 0;
        foreach (var row in Lines)
            built.Lines.Add(LineOf(row, built.Id, _baseCurrencyId, seq++, false));

        // The calculation runs over the scratch sheet, so the totals reflect the rows as edited,
        // not the stored version.
        var result = await _calculator.CalculateAsync(built, _formula, CancellationToken.None);

        // On a product sheet a typed suggested price overrides the calculated one; complement
        // sheets, and product sheets with an empty or unparseable input, take the calculator's
        // price.
        built.SuggestedPrice = IsProductSheet &&
                               DecimalInput.TryParse(SuggestedPriceInput, out var price) ? price : result.SuggestedPrice;
        built.TotalCost = result.TotalUnitCost;
        // Captured before _current is replaced at the end, so the branch below sees the sheet that
        // was open when the save began.
        var editing = _current;

        /* An open draft is updated in place; anything else forks a new draft that
           points back at the current version. */
        CostSheet draft;
        if (editing is not null && editing.IsDraft)
        {
            draft = editing;
            CostSheetVersioning.CopyContent(built, draft);
            draft.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            // A fork from a sheet that is not current, such as an archived version, gets no
            // PreviousVersionId, so it has no base and no tag links are copied to it.
            // VersionNumber stays 0 until publishing numbers it.
            var forked = new CostSheet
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
            CostSheetVersioning.CopyContent(built, forked);
            draft = forked;
        }

        // Read before _current is replaced. It is true only when this save forked from a published
        // sheet; on an in-place save _current is already the draft, so it is false.
        var startsFromPublished = draft.PreviousVersionId is not null
                                  && _current is not null && !_current.IsDraft;
        // The draft is persisted before tag links are copied onto its id.
        await _costSheets.SaveAsync(draft);

        /* A draft started from the published version gets its own copy of that
           version's tag links. Copying happens only the first time - later saves
           reuse them, and copying again would add duplicates. */
        if (startsFromPublished && _tagRepo is not null)
            await _tagRepo.CopyLinksAsync(_session.OrganizationId, draft.PreviousVersionId!.Value, draft.Id);

        await RememberExpenseRowsAsync(confirmGuessedRows);

        /* Volume belongs to the plant, not to this product: change it from any
           sheet and every sheet divides by the new number. */
        await SaveSharedVolumeAsync();

        // The audit entry carries the editor's Name and the draft's id, whichever branch produced
        // the draft.
        await _audit.LogAsync("cost_sheet.saved", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetDraftSaved"), Name),
            "CostSheet", draft.Id);

        /* The first draft remembers the version it derived from, so the comparer
           has a base to show what will be published. */
        if (_published is null && _current is { IsCurrent: true })
            _published = _current;

        // From here IsDraft is true, so the next save takes the in-place branch instead of forking
        // again.
        _current = draft;
        IsReadOnly = false;
        await RefreshTagsAsync();
        await ReloadVersionsAsync();
        NotifyDraftState();
        await RefreshDraftDifferenceAsync(BuildPreviewSheet());
        return draft;
    }

    /// <summary>
    /// Publishing is refused or abandoned before anything is written when validation fails, the
    /// sheet is a complement, compliance problems exist, or the user declines the missing-data
    /// warning.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task Publish()
    {
        await WhenSavedAsync();
        if (!ValidateForSave()) return;

        /* Publishing is a product decision: complements are not published from
           their own tab. */
        if (!IsProductSheet)
            return;
        await WhenIdleAsync();

        // Missing is refreshed here because the checks below read it.
        UpdateMissing();

        /* Compliance problems cannot be silenced: they are refused here so no
           path sneaks past them. */
        var compliance = ComplianceProblems();
        if (compliance is { Count: > 0 })
        {
            ErrorMessage = string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_CostSheet_PublishRefused"),
                string.Join(" ", compliance.Select(p => p.Message)));
            return;
        }

        // Only items at the Missing level ask for confirmation, and the list shows at most eight;
        // with eleven missing items the dialog lists the first eight. Declining stops the publish
        // with nothing saved.
        var missing = Missing.Where(m => m.Level == CostSheetMissingLevel.Missing).ToList();
        if (missing.Count > 0)
        {
            var list = Environment.NewLine + string.Join(Environment.NewLine,
                missing.Take(8).Select(m => "- " + m.Text));
            if (!await _dialogs.ConfirmAsync(_loc.Get("Str_CostSheet_PublishMissingTitle"),
                    string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_PublishMissingMessage"), list),
                    _loc.Get("Str_CostSheet_Publish")))
                return;
        }

        // IsLoading stays set through saving, publishing and the cascade, and the finally block
        // clears it even when a step throws.
        IsLoading = true;
        try
        {
            // The draft is saved again with the latest editor content, which also sets _published
            // to the version it derives from.
            var draft = await SaveDraftAsync();

            await FreezeComplementsAsync(draft);

            // Both sheets are read fresh from storage: the previous one by the draft's base id,
            // the current one by product query.
            var previous = draft.PreviousVersionId is { } prevId
                ? await _costSheets.GetByIdAsync(prevId)
                : null;
            var current = _productId is { } productId
                ? await _costSheets.GetCurrentByProductAsync(productId)
                : null;
            var previousVersion = CostSheetVersioning.PreviousVersionFor(draft, previous, current);

            /* Never more than one current version: the current one is resolved by
               query, not by the copy held in memory. */
            if (current is not null && current.IsCurrent && current.Id != draft.Id
                                    && current.Id != previousVersion?.Id)
            {
                // Only a current version that is neither this draft nor the version being replaced
                // is cleared here.
                current.IsCurrent = false;
                current.UpdatedAt = DateTime.UtcNow;
                await _costSheets.SaveAsync(current);
            }

            /* Currencies used without a fixed rate on the sheet take the system
               rate; where there is none, Publish says which one is missing. */
            var systemRates = new Dictionary<Guid, decimal>();
            // Each currency the draft uses without a fixed sheet rate is looked up against the
            // base currency. A lookup that throws InvalidOperationException leaves that currency
            // out of systemRates.
            foreach (var currencyId in CostSheetRates.UsedWithoutFixedRate(draft))
            {
                try { systemRates[currencyId] = await _exchange.GetCurrentRateAsync(
                    _session.OrganizationId, currencyId, _baseCurrencyId); }
                catch (InvalidOperationException) { /* Publish explains which one is missing below */ }
            }

            // The returned number only feeds the audit text below; the selected preparer and
            // approver go in as signers.
            var number = CostSheetVersioning.Publish(draft, previousVersion, DateTime.UtcNow, systemRates,
                SignerOf(SelectedPreparedBy), SignerOf(SelectedApprovedBy));
            /* Recomputed HERE, before the row is saved as published: a
               recalculation afterwards would move the historical edition with
               the future. */
            draft.MonthlyVolume = Volume();
            var frozen = await _calculator.CalculateAsync(draft, _formula, CancellationToken.None);
            draft.TotalCost = frozen.TotalUnitCost;
            // A typed price again wins over the calculated one, now for the frozen figures.
            draft.SuggestedPrice = DecimalInput.TryParse(SuggestedPriceInput, out var publishedPrice)
                ? publishedPrice
                : frozen.SuggestedPrice;
            draft.UpdatedAt = DateTime.UtcNow;
            // The previous version is saved before the published draft.
            if (previousVersion is not null)
            {
                /* The previous version changes shape: the cache sees the change
                   through its UpdatedAt. */
                previousVersion.UpdatedAt = DateTime.UtcNow;
                await _costSheets.SaveAsync(previousVersion);
            }

            await _costSheets.SaveAsync(draft);
            await _audit.LogAsync("cost_sheet.published", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetPublished"), Name, number),
                "CostSheet", draft.Id);

            // The price is offered after the publish is stored, so declining a price change never
            // undoes the publish; the returned text becomes StatusMessage.
            var priceStatus = await ApplyPriceToProductAsync(draft);
            await LoadPublishedSheetsAsync();

            // Both fields now point at the newly published sheet, which becomes the base for later
            // comparisons.
            _current = draft;
            _published = draft;
            IsReadOnly = false;
            // false keeps rates the sheet never saved empty instead of prefilling them with system
            // rates.
            LoadRates(draft, false);
            StatusMessage = priceStatus;
            await ReloadVersionsAsync();
            NotifyDraftState();
            await RefreshDraftDifferenceAsync(BuildPreviewSheet());
            // Listeners hear about the publish before the dependent sheets are re-costed.
            Saved?.Invoke(draft);

            // Re-costs the other sheets that use this one.
            await new CostSheetCascadeRunner(_costSheets, _calculator, _dialogs, _loc,
                    () => new CostSheetPrintPreparer(
                        _costSheets, _calculator, _products, _unitRepo, _currencies, _settings, _positionRepo),
                    _printing, _tagRepo)
                .RunAsync(draft, _defaults, _formula, true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Works only on an archived sheet: it restores by id, logs, re-reads the sheet and reloads the
    /// editor, version list and system data before recalculating.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task Restore()
    {
        // A sheet without DeletedAt is not archived, so nothing happens.
        if (_current is not { } sheet || sheet.DeletedAt is null) return;
        IsLoading = true;
        try
        {
            await _costSheets.RestoreAsync(sheet.Id);
            await _audit.LogAsync("cost_sheet.restored", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetRestored"), sheet.Name),
                "CostSheet", sheet.Id);
            var restored = await _costSheets.GetByIdAsync(sheet.Id);
            // If the re-read finds nothing, the restore and its audit entry stand but the editor
            // is not reloaded.
            if (restored is null) return;
            await LoadVersionAsync(restored);
            await ReloadVersionsAsync();
            await OpenSystemAsync();
            await RecalculateAsync();
            StatusMessage = _loc.Get("Str_CostSheet_Restored");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /* Only cost sheet managers can restore an archived version. */
    private bool CanRestore() => IsArchived && _session.Can("costsheets.manage");

    /// <summary>
    /// Raises Closed; nothing is saved here.
    /// </summary>
    [RelayCommand]
    private void Close() => Closed?.Invoke();

    [RelayCommand]
    private async Task Print()
    {
        // A previous error is cleared first, so a successful print leaves no stale message.
        ErrorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_ErrorNameRequired");
            return;
        }

        /* A sheet being printed takes the same fully settled calculation as one being
           published. */
        await WhenIdleAsync();

        /* A cost sheet on paper is a document someone can act on. Say what is missing
           and let them print it anyway: this is a warning, not a gate. */
        UpdateMissing();
        // Same rule as publishing: only Missing-level items are listed, at most eight, and
        // declining cancels the print.
        var missing = Missing.Where(m => m.Level == CostSheetMissingLevel.Missing).ToList();
        if (missing.Count > 0)
        {
            var list = Environment.NewLine + string.Join(Environment.NewLine,
                missing.Take(8).Select(m => "- " + m.Text));
            if (!await _dialogs.ConfirmAsync(_loc.Get("Str_CostSheet_PrintMissingTitle"),
                    string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_PrintMissingMessage"), list),
                    _loc.Get("Str_Common_Print")))
                return;
        }

        // The preview is built from the editor state, so unsaved edits are printed. The product
        // name is passed only when a product is set and its name is not empty.
        var preview = BuildPreviewSheet();
        CostSheetPrintInput input;
        try
        {
            input = await new CostSheetPrintPreparer(
                    _costSheets, _calculator, _products, _unitRepo, _currencies, _settings, _positionRepo)
                .PrepareAsync(preview, _session.OrganizationId, _formula,
                    string.IsNullOrEmpty(ProductName) || !HasProduct ? null : ProductName);
        }
        catch (InvalidOperationException ex)
        {
            /* Not computable: say why instead of failing at a user who did
               nothing wrong. */
            ErrorMessage = ex.Message;
            return;
        }

        // Printing happens before the printed date is recorded, and a draft or archived sheet
        // records nothing.
        _printing.Print(CostSheetPrintDocumentBuilder.Build(input, _loc), _loc.Get("Str_CostSheet_DialogTitle"));

        /* A published version records when it was printed. */
        if (_current is { Status: CostSheetStatus.Published } printed)
            await new CostSheetPrintPreparer(_costSheets, _calculator, _products, _unitRepo, _currencies, _settings, _positionRepo)
                .MarkPrintedAsync(printed.Id, DateTime.UtcNow);
    }

    /* Publishing offers the sheet's price as the product's catalog price in the
       base currency; replacing an existing price asks first, never silently. */
    private async Task<string> ApplyPriceToProductAsync(CostSheet published)
    {
        // Returned when the sheet has no product or yields no price, leaving the catalog
        // untouched.
        var plainMessage = _loc.Get("Str_CostSheet_Published");
        if (_productId is not { } productId || CostSheetProductPrice.Of(published) is not { } price)
            return plainMessage;

        var existing = await _products.GetPricesAsync(productId);
        // The catalog's price in the base currency, or null when the product has none.
        var current = existing.FirstOrDefault(p => p.CurrencyId == _baseCurrencyId)?.Price;
        var culture = CultureInfo.CurrentCulture;

        /* The dialog shows the current and the new price: publishing this costs
           someone money, so it says what it is about to change. */
        var step = CostSheetProductPrice.StepFor(price, current);
        // Unchanged writes nothing but still reports the product as priced. On NeedsConfirmation a
        // declined dialog returns the kept-price message with the old price. None returns the
        // plain message, and any other step falls through to write the price.
        if (step == SheetPriceStep.Unchanged)
            return _loc.Get("Str_CostSheet_PublishedAndPriced");
        if (step == SheetPriceStep.NeedsConfirmation
            && !await _dialogs.ConfirmAsync(
                _loc.Get("Str_CostSheet_PriceChangeTitle"),
                string.Format(culture, _loc.Get("Str_CostSheet_PriceChangeMessage"), ProductName!,
                    current!.Value.ToString("N2", culture), price.ToString("N2", culture)),
                _loc.Get("Str_CostSheet_PriceChangeConfirm")))
            return string.Format(culture, _loc.Get("Str_CostSheet_PublishedPriceKept"),
                current.Value.ToString("N2", culture));

        if (step == SheetPriceStep.None)
            return plainMessage;

        // The saved list keeps every other currency and replaces the base-currency entry; a
        // product priced in the base and two other currencies is saved with those two plus the new
        // base price.
        var prices = existing.Where(p => p.CurrencyId != _baseCurrencyId).ToList();
        prices.Add(new ProductPrice { ProductId = productId, CurrencyId = _baseCurrencyId, Price = price });
        await _products.SavePricesAsync(productId, prices);

        await _audit.LogAsync("product.price_from_cost_sheet", AuditCategory.Data,
            string.Format(culture, _loc.Get("Str_Audit_PriceFromCostSheet"), ProductName, price),
            "Product", productId);
        return _loc.Get("Str_CostSheet_PublishedAndPriced");
    }

    private void RequestFocus(string key) => FocusRequested?.Invoke(key);

    /// <summary>
    /// True with no sheet open, so an empty screen reads as an unpublished sheet.
    /// </summary>
    public bool IsDraft => _current is null || _current.IsDraft;

    /* The id of the sheet open in the editor, if any. */
    public Guid? OpenSheetId => _current?.Id;

    /// <summary>
    /// Derived from the summary text, so it changes only when RefreshDraftDifferenceAsync rewrites
    /// UnpublishedSummary.
    /// </summary>
    public bool HasUnpublishedChanges => UnpublishedSummary.Length > 0;

    /* Only the state is said in words: the number is not translatable and the
       dates stay in the culture's own format. */
    public string VersionHeaderText
    {
        get
        {
            // Archived is checked first, so an archived version never shows a draft or current
            // label.
            if (IsArchived) return _loc.Get("Str_CostSheet_StatusArchived");
            if (_current is null || _current.IsDraft) return _loc.Get("Str_CostSheet_VersionDraft");
            if (!IsProductSheet)
                return string.Format(CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_ComplementVersionInUse"), _current.VersionNumber);

            var version = string.Format(CultureInfo.CurrentCulture,
                _loc.Get("Str_CostSheet_VersionCurrent"), _current.VersionNumber);
            // Without a publish date the header shows the number only.
            if (_current.PublishedAt is not { } date) return version;
            /* The clock that decides which version is current is UTC: the screen
               shows it in local time. */
            return $"{version} · {LocalDay.ToLocal(date):d}";
        }
    }

    /* The header row says which scenario this is. IsDraft covers a screen with
       no sheet yet, which must look like an unpublished sheet. */
    private void NotifyDraftState()
    {
        // These depend on _current, which changes without their own notifications.
        OnPropertyChanged(nameof(IsDraft));
        OnPropertyChanged(nameof(HasSavedDraft));
        OnPropertyChanged(nameof(VersionHeaderText));
        OnPropertyChanged(nameof(HasSheetRates));
        DiscardDraftCommand.NotifyCanExecuteChanged();
    }

    /* What publishing would change, against the published version. No published
       one → only a draft says it has never been published. If the comparison
       fails, the indicator just says the draft differs. */
    private async Task RefreshDraftDifferenceAsync(CostSheet? preview)
    {
        // Complement sheets never show an unpublished summary.
        if (!IsProductSheet)
        {
            UnpublishedSummary = string.Empty;
            return;
        }

        if (_published is null)
        {
            UnpublishedSummary = IsDraft ? _loc.Get("Str_CostSheet_DraftNeverPublished") : string.Empty;
            return;
        }

        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Only InvalidOperationException is caught; when figures differ, cost and price show
            // from and to with two decimals, so a cost of 10.5 reads as 10.50.
            var diff = await CostSheetVersioning.CompareAsync(_calculator, _formula, preview, _published);
            if (!diff.Differs)
            {
                UnpublishedSummary = string.Empty;
                return;
            }

            UnpublishedSummary = diff.FiguresDiffer
                ? string.Format(culture, _loc.Get("Str_CostSheet_DraftDiffersFigures"),
                    _published.VersionNumber,
                    diff.CostFrom.ToString("N2", culture), diff.CostTo.ToString("N2", culture),
                    diff.PriceFrom.ToString("N2", culture), diff.PriceTo.ToString("N2", culture))
                : string.Format(culture, _loc.Get("Str_CostSheet_DraftDiffers"), _published.VersionNumber);
        }
        catch (InvalidOperationException)
        {
            UnpublishedSummary = string.Format(culture, _loc.Get("Str_CostSheet_DraftDiffers"), _published.VersionNumber);
        }
    }

    /* Per-sheet exchange rates against the base currency. */
    public ObservableCollection<CostSheetRateRow> SheetRates { get; } = [];

    /// <summary>
    /// Complement sheets hide the rate list even when it has rows.
    /// </summary>
    public bool HasSheetRates => SheetRates.Count > 0 && IsProductSheet;

    /* proposeSystemRate prefills a rate the sheet never saved with the system
       rate. Opening a version passes false so its parameters are not left
       dirty just by looking at them. */
    private void LoadRates(CostSheet sheet, bool proposeSystemRate)
    {
        // The previous flag is saved and restored, so a nested call keeps the outer value instead
        // of clearing it early.
        var loading = _loadingParameters;
        _loadingParameters = true;
        try
        {
            SheetRates.Clear();
            // Lists currencies other than the base that have a current rate toward the base or a
            // line on this sheet, in the currencies' own order, then by code in ordinal order.
            foreach (var currency in Currencies.Where(c => c.Id != _baseCurrencyId
                                                           && (_systemRates.ContainsKey(c.Id)
                                                               || sheet.Lines.Any(l => l.CurrencyId == c.Id)))
                         .OrderBy(c => c.Order).ThenBy(c => c.Code, StringComparer.Ordinal))
            {
                var saved = sheet.Rates.FirstOrDefault(r => r.CurrencyId == currency.Id);
                var row = new CostSheetRateRow(currency.Id, currency.Code)
                {
                    /* A rate the sheet never saved is dated today. */
                    RateDate = saved?.RateDate ?? Today()
                };
                // A currency with no system rate leaves systemRate at 0, so the checks below treat
                // it like a non-positive rate.
                _systemRates.TryGetValue(currency.Id, out var systemRate);
                // A rate saved on the sheet always wins; otherwise the system rate is used only
                // when proposing, else the field stays empty.
                row.RateInput = saved is not null
                    ? FormatNumber(saved.Rate)
                    : proposeSystemRate && systemRate > 0 ? FormatNumber(systemRate) : string.Empty;
                // The system rate shows up to four decimals, so 1.08500 appears as 1.085.
                row.SystemRateText = systemRate > 0
                    ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_RateSystem"),
                        currency.Code, systemRate.ToString("0.####", CultureInfo.CurrentCulture))
                    : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_RateNoSystem"),
                        currency.Code);
                // Hooked after RateInput is set, so filling the row does not call OnRateEdited.
                row.Edited = OnRateEdited;
                SheetRates.Add(row);
            }
        }
        finally
        {
            _loadingParameters = loading;
        }
        OnPropertyChanged(nameof(HasSheetRates));
        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));
    }

    /// <summary>
    /// Any user edit redates the rate to today and triggers a recalculation; edits made while
    /// loading are ignored.
    /// </summary>
    private void OnRateEdited(CostSheetRateRow row)
    {
        if (_loadingParameters) return;
        row.RateDate = Today();
        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));
        RequestRecalculation();
    }

    private void ReadRatesInto(CostSheet sheet)
    {
        // Every row is written into the sheet, including rows whose input is empty.
        foreach (var row in SheetRates)
            CostSheetRates.Set(sheet, row.CurrencyId, ParseNumber(row.RateInput), row.RateDate);
    }

    /* "N/A" changes the figures: recalculate and persist it. */
    private void NotApplicableEdited()
    {
        // Marks set while a sheet is loading neither recalculate nor autosave.
        if (_loadingParameters)
            return;
        RequestRecalculation();
        RequestAutoSave();
    }
    [RelayCommand]
    private void MarkNotApplicable(CostSheetMissingItem? item)
    {
        // Does nothing when the editor is not editable or the item carries nothing to silence.
        if (IsEditable && item?.Silences is { } s)
            SetNotApplicable(s, true);
    }

    [RelayCommand]
    private void Unsilence(CostSheetMissingItem? item)
    {
        if (IsEditable && item?.Silences is { } s)
            SetNotApplicable(s, false);
    }

    [RelayCommand]
    private void ClearNotApplicable(object? mark)
    {
        if (!IsEditable)
            return;
        // Accepts the enum itself or its name as a string, ignoring case; null, an unknown name or
        // any other value maps to None, and nothing is cleared.
        var section = mark switch
        {
            CostSheetSections s => s,
            string text when Enum.TryParse(text, true, out CostSheetSections parsed) => parsed,
            _ => CostSheetSections.None
        };
        if (section != CostSheetSections.None)
            SetNotApplicable(section, false);
    }
}
