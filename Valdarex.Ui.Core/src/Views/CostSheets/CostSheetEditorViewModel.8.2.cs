using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Audit.Interfaces;
using Valdarex.Audit.Entities;
using Valdarex.Audit.Enums;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Interfaces;
using Valdarex.Licensing.Interfaces;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.Interfaces;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Recipes.Workforce;
using Valdarex.Ui.Core.Dialogs;
using Valdarex.Ui.Core.Forms;
using Valdarex.Ui.Core.Reports;
using Valdarex.Ui.Core.Reports.Definitions;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>Editor de hoja de costos: materiales, personas y configuración de precio.</summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable,
    ICostSheetLineEditorSource
{
    async Task AddLineAsync(CostSheetLineRow row)
    {
        var editor = new CostSheetLineEditorViewModel(row, adding: true, this, _loc);
        if (!await _dialogs.ShowCustomDrawerAsync(editor.Title, editor, DrawerWidth.Wide)) return;

        Lines.Add(row);
        OnPropertyChanged(nameof(HasPricedMaterialLines));
        RequestAutoSave();
    }

    async Task ICostSheetLineEditorSource.ApplyMaterialAsync(
        CostSheetLineRow working, CostSheetMaterialOption material, bool asPurchase)
    {
        await _gate.WaitAsync();
        try
        {
            if (!asPurchase && AsComponent(material))
            {
                // Merging a sheet as a whole: the line points at the recipe.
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
                    working.UnitOfMeasureId = null;
                    working.SelectedUnit = null;
                    working.UnitPrice = null;
                    working.PackagePrice = null;
                    working.PackageContent = null;
                    working.Quantity = working.Quantity is { } q && q > 0 ? working.Quantity : Decimal.One;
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

            var (line, system, origin) = await BuildMaterialLineAsync(material);
            working.Quiet(() =>
            {
                working.Type = CostSheetLineType.Material;
                working.TypeLabel = LabelOf(working.Type);
                working.ComponentSheetId = null;
                working.ExcludedBaseLineIds = null;
                working.ComponentVersionText = string.Empty;
                working.PartsText = string.Empty;
                working.Description = line.Description;
                working.ProductId = line.ProductId;
                working.UnitOfMeasureId = line.UnitOfMeasureId;
                working.SelectedUnit = Units.FirstOrDefault(u => u.Id == line.UnitOfMeasureId);
                working.CurrencyId = line.CurrencyId;
                working.CurrencyCode = CodeOf(line.CurrencyId);
                // The editor works on the line as stored: the unit cost is the
                // per-unit figure that qty × cost multiplies.
                working.UnitPrice = line.UnitPrice;
                working.PackagePrice = null;
                working.PackageContent = null;
                working.Source = CostSheetLineSource.Product;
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

    async Task<string> ICostSheetLineEditorSource.PreviewUnitCostAsync(CostSheetLineRow working)
    {
        var probe = BuildPreviewSheet();
        probe.Lines.Clear();
        probe.Lines.Add(LineOf(working, probe.Id, probe.BaseCurrencyId, 0, includeExtended: true));
        try
        {
            var result = (await _calculator.CalculateAsync(probe, _formula)).Lines
                .FirstOrDefault(l => l.LineId == working.Id);
            return result is not null ? result.UnitCostInBaseCurrency.ToString("N2", CultureInfo.CurrentCulture) : "—";
        }
        catch (InvalidOperationException)
        {
            return "—";
        }
    }

    async Task<CostSheetMaterialOption> ICostSheetLineEditorSource.CreateMaterialAsync(string name)
    {
        var product = new Product { OrganizationId = _session.OrganizationId, Name = name, IsSupply = true, Active = true };
        await _products.SaveAsync(product);
        var option = new CostSheetMaterialOption(product.Id, product.Name, true, Decimal.Zero,
            _baseCurrencyId, CodeOf(_baseCurrencyId));
        Materials.Add(option);
        return option;
    }

    void ICostSheetLineEditorSource.BeginPositionEdit(CostSheetLineRow target, string prefill, bool editing)
    {
        _positionTarget = target;
        if (editing)
        {
            if (target.SelectedPosition is { } position) PositionForm.OpenForEdit(position);
        }
        else PositionForm.OpenCommand.Execute(prefill);
    }

    // ----- signers --------------------------------------------------------------

    /// <summary>Everyone who may sign: the organization's active users, in alphabetical order.</summary>
    public ObservableCollection<SigningUser> Signers { get; } = [];

    /// <summary>True when the same person would prepare and approve the sheet.</summary>
    public bool SignersAreSamePerson => SelectedPreparedBy is not null
                                        && SelectedApprovedBy is not null
                                        && SelectedPreparedBy.Id == SelectedApprovedBy.Id;

    /// <summary>How the preparer's line reads on the report: the person and, when they have one, their headship.</summary>
    public string PreparedByText => SignerText(SelectedPreparedBy, _current?.PreparedByName, _current?.PreparedByPosition);

    /// <summary>How the approver's line reads on the report: the person and, when they have one, their headship.</summary>
    public string ApprovedByText => SignerText(SelectedApprovedBy, _current?.ApprovedByName, _current?.ApprovedByPosition);

    /// <summary>
    /// The text a signer's line shows — the person, then their headship after a separator when they have one. Once a sheet is
    /// read-only (issued or obsolete) it keeps what was typed then, rather than whatever the live directory says now.
    /// </summary>
    private string SignerText(SigningUser? selected, string? storedName, string? storedPosition)
    {
        if (IsReadOnly && !string.IsNullOrWhiteSpace(storedName))
        {
            return string.IsNullOrWhiteSpace(storedPosition) ? storedName! : $"{storedName} · {storedPosition}";
        }

        return selected?.Label ?? "—";
    }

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

    private async Task LoadSignersAsync()
    {
        Signers.Clear();
        foreach (var user in await _signingUsers.GetActiveAsync())
        {
            Signers.Add(user);
        }
    }

    /// <summary>Shows a sheet's signers, whoever the directory knows them as now.</summary>
    private void LoadSigners(CostSheet sheet)
    {
        var loading = _loadingParameters;
        _loadingParameters = true;
        try
        {
            SelectedPreparedBy = Resolve(sheet.PreparedByUserId, sheet.PreparedByName, sheet.PreparedByPosition);
            SelectedApprovedBy = Resolve(sheet.ApprovedByUserId, sheet.ApprovedByName, sheet.ApprovedByPosition);
        }
        finally
        {
            _loadingParameters = loading;
        }

        OnPropertyChanged(nameof(SignersAreSamePerson));
        OnPropertyChanged(nameof(PreparedByText));
        OnPropertyChanged(nameof(ApprovedByText));
    }

    private static CostSheetSigner? SignerOf(SigningUser? user)
        => user is null ? null : new CostSheetSigner(user.Id, user.Name, user.JobTitle);

    private void ReadSignersInto(CostSheet sheet)
    {
        if (IsReadOnly) return; // Nothing moves on a record full people already signed.

        CostSheetSigners.Apply(sheet, SignerOf(SelectedPreparedBy), SignerOf(SelectedApprovedBy));
    }

    private void DefaultSigners(CostSheet fresh)
    {
        var me = Signers.FirstOrDefault(s => s.Id == _session.UserId);
        var preparer = Signers.FirstOrDefault(s => s.Id == _defaults.PreparedByUserId) ?? me;
        var approver = Signers.FirstOrDefault(s => s.Id == _defaults.ApprovedByUserId) ?? me;
        CostSheetSigners.Apply(fresh, SignerOf(preparer), SignerOf(approver));
    }

    /// <summary>Sets up a fresh sheet: discards what loaded, brings the defaults in, names it and saves.</summary>
    /// <param name="setup">What to fill in for the organization's defaults — today the exchange rates, optionally the margin.</param>
    public async Task InitializeForNewAsync(NewSheetSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);

        _productId = setup.ProductId;
        ProductName = setup.ProductId is null ? _loc.Get("Str_CostSheets_Unassigned") : setup.ProductName;
        OnPropertyChanged(nameof(HasProduct));

        IsLoading = true;
        try
        {
            // Remember classification and volume so the next sheet opens with them already in place.
            var current = await CostSheetDefaults.LoadAsync(_settings, _session.OrganizationId);
            if (current.Activity != setup.Activity)
            {
                await CostSheetDefaults.SaveActivityAsync(_settings, _session.OrganizationId, setup.Activity);
            }

            if (setup.MonthlyVolume is > 0 && current.MonthlyVolume is null)
            {
                await CostSheetDefaults.SaveMonthlyVolumeAsync(_settings, _session.OrganizationId, setup.MonthlyVolume);
            }

            await LoadCurrenciesAndFormulaAsync();
            StartNewDraft(setup.Name);
            Kind = setup.Kind; // After the draft is discarded, or it would reset the sheet type.
            ApplySetup(setup);
            await ReloadVersionsAsync(); // The new draft (version 0) becomes the current one.
            await LoadProductsAsync();
            await RefreshProductHasLotAsync();
            await LoadProductInfoAsync();

            if (_productId is not null)
            {
                await TryAddPurchaseCostLineAsync();
            }

            await OpenSystemAsync();
            await RecalculateAsync();
            await SaveDraftAsync(userInitiated: true, recalculate: false); // The new sheet goes with a name.

            if (setup.TagIds is { Count: > 0 } && _tagRepo is not null && _current is not null)
            {
                await _tagRepo.SetLinksAsync(_session.OrganizationId, _current.Id, setup.TagIds);
                await RefreshTagsAsync();
            }

            CurrentTab = CostSheetTab.Material;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fills a fresh sheet with the organization's defaults — the exchange rates in play and, when given, the margin — without
    /// calculating or saving: the caller waits out the exchange lookups and settles once. Runs before <c>OpenSystemAsync</c>, so a
    /// margin typed here keeps over the margin the system would otherwise suggest.
    /// </summary>
    private void ApplySetup(NewSheetSetup setup)
    {
        var loading = _loadingParameters;
        _loadingParameters = true;
        try
        {
            // 1 unit = N of that currency.
            foreach (var row in SheetRates)
            {
                row.RateInput = setup.Rates.TryGetValue(row.CurrencyId, out var rate) && rate > 0
                    ? FormatNumber(rate)
                    : string.Empty;
                row.RateDate = Today();
            }
        }
        finally
        {
            _loadingParameters = loading;
        }

        OnPropertyChanged(nameof(RatesText));
        OnPropertyChanged(nameof(GeneralDataSummaryText));

        if (setup.MarginPercent is { } margin)
            Write(() => MarginPercentInput = FormatNumber(margin));
    }

    // ----- tags ----------------------------------------------------------------------------

    /// <summary>Loads the sheets whose tags the editor shows — the current version and the draft behind it, when there is one.</summary>
    private async Task RefreshTagsAsync()
    {
        if (_current is null)
        {
            await Tags.LoadAsync([]);
            return;
        }

        var ids = new List<Guid> { _current.Id };
        var published = _published;
        if (published is not null && published.Id != _current.Id)
        {
            ids.Add(published.Id);
        }
        else if (!_current.IsDraft && await _costSheets.GetDraftAsync(_current.ProductId, exceptId: _current.Id) is { } draft)
        {
            ids.Add(draft.Id);
        }

        await Tags.LoadAsync(ids);
    }
}
