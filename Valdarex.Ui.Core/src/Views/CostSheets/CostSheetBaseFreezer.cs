/*
 * Publishes draft base-only cost sheets as fixed versions, depth first, so every nested base is
 * published before any sheet that uses it. FreezePendingAsync finds the draft behind a sheet and,
 * when it is a base-only draft with a previous version, calls FreezeBasesOfAsync to walk its
 * component ids recursively, then calls FreezeAsync on the draft itself. FreezeAsync collects
 * current exchange rates and publishes the sheet over its chained version if that version is still
 * current. It then recalculates cost and suggested price, saves both sheets and writes an audit
 * entry. The "seen" set is shared down the recursion, so each base is visited once per walk.
 */
using System.Globalization;
using Valdarex.Audit.Abstractions;
using Valdarex.Finance.Abstractions;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.CostSheets;

// Congela las fichas de COMPLEMENTO: cada base (también anidada, en profundidad) se publica
// como versión inmutable, con su foto y sus propios costos, ANTES de congelar las que la usan.
public sealed class CostSheetBaseFreezer
{
    private readonly ICostSheetRepository _sheets;
    private readonly ICostSheetCalculator _calculator;
    private readonly IExchangeService _exchange;
    private readonly IAuditLogger _audit;
    private readonly ILocalizationService _loc;

    public CostSheetBaseFreezer(
        ICostSheetRepository sheets,
        ICostSheetCalculator calculator,
        IExchangeService exchange,
        IAuditLogger audit,
        ILocalizationService loc)
    {
        _sheets = sheets;
        _calculator = calculator;
        _exchange = exchange;
        _audit = audit;
        _loc = loc;
    }

    // Recorre las bases de la ficha en profundidad y congela cada una publicable antes que
    // la que la usa. "seen" evita recalcular una base referenciada dos veces.
    public async Task FreezeBasesOfAsync(
        CostSheet sheet,
        CostMarginFormula formula,
        HashSet<Guid>? seen = null)
    {
        // The root sheet is put in seen first, so a component that points back to it is skipped
        // and the walk cannot loop on it.
        seen ??= [sheet.Id];
        foreach (Guid id in CostSheetComposition.ComponentIdsOf(sheet).Distinct())
        {
            // Add returns false for an id already reached anywhere in this walk: if bases A and C
            // both use B, B is frozen only once.
            if (!seen.Add(id)) { continue; }

            CostSheet? complement = await _sheets.GetByIdAsync(id);
            // Missing, already published or non-base-only sheets are skipped, and their own
            // components are not walked.
            if (complement is null || !complement.IsDraft || !complement.IsBaseOnly) { continue; }

            // Recursing before FreezeAsync makes inner bases publish first; the same seen set
            // carries over to the sibling components.
            await FreezeBasesOfAsync(complement, formula, seen);
            await FreezeAsync(complement, formula);
        }
    }

    // Publica el borrador del complemento sobre su versión vigente (que se le encadena).
    // Devuelve el nº de versión publicada.
    public async Task<int> FreezeAsync(CostSheet complement, CostMarginFormula formula)
    {
        // Tasa vigente de cada divisa usada (salvo la de tipo fijo, dentro de la foto).
        Dictionary<Guid, decimal> systemRates = [];
        // A currency whose lookup throws InvalidOperationException gets no entry in systemRates,
        // and the rest are still gathered.
        foreach (Guid currency in CostSheetRates.UsedWithoutFixedRate(complement))
        {
            try
            {
                systemRates[currency] = await _exchange.GetCurrentRateAsync(
                    complement.OrganizationId,
                    currency,
                    complement.BaseCurrencyId);
            }
            catch (InvalidOperationException)
            {
                // sin tasa de cambio ni tipo fijo: la foto salta el ajuste (no inventa una)
            }
        }

        CostSheet? chained = complement.PreviousVersionId is Guid previousId
            ? await _sheets.GetByIdAsync(previousId)
            : null;
        // The linked version is handed to Publish only while it is still current; otherwise
        // Publish gets null.
        CostSheet? previous = chained is { IsCurrent: true } ? chained : null;

        int number = CostSheetVersioning.Publish(complement, previous, DateTime.UtcNow, systemRates);
        // Costs are recalculated after Publish has been applied, and the totals are written onto
        // the sheet before it is saved.
        CostSheetCalculationResult result = await _calculator.CalculateAsync(complement, formula);
        complement.TotalCost = result.TotalUnitCost;
        complement.SuggestedPrice = result.SuggestedPrice;
        complement.UpdatedAt = DateTime.UtcNow;
        // The previous version is saved only when Publish was given it, and it is stored before
        // the new version.
        if (previous is not null)
        {
            previous.UpdatedAt = DateTime.UtcNow;
            await _sheets.SaveAsync(previous);
        }

        await _sheets.SaveAsync(complement);
        // The audit text fills the localized template with the sheet name and the version number
        // returned by Publish.
        await _audit.LogAsync(
            "cost_sheet.published",
            Valdarex.Audit.AuditCategory.Data,
            string.Format(
                CultureInfo.CurrentCulture,
                _loc.Get("Str_Audit_CostSheetPublished"),
                complement.Name,
                number),
            "CostSheet",
            complement.Id);
        return number;
    }

    // Toma el borrador de la ficha (ella misma o el borrador de su línea); si es todo-bases y
    // tiene versión previa, congela sus bases en profundidad y luego el borrador, y lo devuelve.
    // En otro caso devuelve la ficha recibida.
    public async Task<CostSheet> FreezePendingAsync(
        CostSheet head,
        CostMarginFormula formula)
    {
        // A sheet that is not itself a draft is swapped for the draft of its product line, if one
        // exists.
        CostSheet? draft = head.IsDraft ? head : await _sheets.GetDraftAsync(head.ProductId, head.Id);
        // Drafts with no previous version, and drafts that use more than bases, are not frozen
        // here; the caller gets head back unchanged.
        if (draft is null || !draft.IsDraft || !draft.IsBaseOnly || draft.PreviousVersionId is null)
        {
            return head;
        }

        await FreezeBasesOfAsync(draft, formula);
        await FreezeAsync(draft, formula);
        return draft;
    }
}
