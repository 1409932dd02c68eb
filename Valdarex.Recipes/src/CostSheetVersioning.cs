using Valdarex.Recipes.Enums;
using Valdarex.Recipes.Entities;

namespace Valdarex.Recipes;

/// <summary>
/// The question a draft comparison answers — has anything changed, and did the figures change
/// with it? A label that describes content edits is a lie when only the rates moved.
/// </summary>
public sealed record DraftComparison(
    bool ContentDiffers,
    bool FiguresDiffer,
    decimal CostFrom,
    decimal CostTo,
    decimal PriceFrom,
    decimal PriceTo)
{
    /// <summary>True when the draft differs from the published version in either way.</summary>
    public bool Differs => ContentDiffers || FiguresDiffer;
}

/// <summary>
/// The versioning rules of cost sheets as pure functions — database-free, so the state
/// machine is testable without an EF context and reusable by the persistence layer.
/// </summary>
public static class CostSheetVersioning
{
    /// <summary>
    /// Starts a draft from a published sheet: new identity, every line and rate duplicated,
    /// pointing at the published version it was drafted from.
    /// </summary>
    /// <remarks>
    /// Lines are <i>copies</i> rather than shared rows: the draft is free to be edited (or
    /// abandoned) without the published version moving under anyone's feet. Every component
    /// value is copied verbatim — rates stay frozen, which is the whole point of versioning.
    /// </remarks>
    public static CostSheet StartDraft(CostSheet published)
    {
        var draft = new CostSheet
        {
            OrganizationId = published.OrganizationId,
            Name = published.Name,
            BaseCurrencyId = published.BaseCurrencyId,
            ProductId = published.ProductId,
            PreviousVersionId = published.Id,
            VersionNumber = 0, // assigned at publication
            IsCurrent = false,
            Status = CostSheetStatus.Draft
        };

        CopyContent(published, draft);
        return draft;
    }

    /// <summary>
    /// A new, unpublished sheet carrying the same content as <paramref name="source"/> — the
    /// "create a CS" shortcut that drafts off the current (published) sheet of a product.
    /// </summary>
    public static CostSheet DuplicateAsDraft(CostSheet source, string name)
    {
        var copy = new CostSheet
        {
            OrganizationId = source.OrganizationId,
            Name = name,
            BaseCurrencyId = source.BaseCurrencyId,
            VersionNumber = 0,
            IsCurrent = false,
            Status = CostSheetStatus.Draft
        };

        CopyContent(source, copy);
        copy.Name = name;          // restate the caller's chosen name over the copied one
        copy.ProductId = null;     // weak ref: a fresh sheet is not yet anyone's current one
        return copy;
    }

    /// <summary>
    /// Copies every domain property and the lines from <paramref name="source"/> onto
    /// <paramref name="target"/>.
    /// </summary>
    /// <remarks>
    /// Reflection rather than a hand-written list: a property added to <see cref="CostSheet"/>
    /// later must start carrying over without anyone remembering to update this method. The
    /// skip list names what is genuinely per-row (identity, audit flags, the lines themselves).
    /// </remarks>
    public static void CopyContent(CostSheet source, CostSheet target)
    {
        foreach (var prop in typeof(CostSheet).GetProperties())
        {
            if (NotCopied.Contains(prop.Name) || !prop.CanWrite) continue;
            prop.SetValue(target, prop.GetValue(source));
        }

        target.Lines.Clear();
        foreach (var line in source.Lines.OrderBy(l => l.SortOrder))
            target.Lines.Add(CopyLine(line, target.Id));

        target.Rates.Clear();
        foreach (var rate in source.Rates)
            target.Rates.Add(new CostSheetRate
            {
                CostSheetId = target.Id,
                CurrencyId = rate.CurrencyId,
                Rate = rate.Rate,
                RateDate = rate.RateDate
            });
    }

    private static CostSheetLine CopyLine(CostSheetLine line, Guid sheetId) => new()
    {
        CostSheetId = sheetId,
        Type = line.Type,
        ProductId = line.ProductId,
        Description = line.Description,
        PurchaseUnitLabel = line.PurchaseUnitLabel,
        TotalCost = line.TotalCost,
        CurrencyId = line.CurrencyId,
        Yield = line.Yield,
        UnitCostInLineCurrency = line.UnitCostInLineCurrency,
        SortOrder = line.SortOrder,
        Quantity = line.Quantity,
        UnitOfMeasureId = line.UnitOfMeasureId,
        UnitPrice = line.UnitPrice,
        Workers = line.Workers,
        HourlyWage = line.HourlyWage,
        ExtraPayPerHour = line.ExtraPayPerHour,
        TimeNormHours = line.TimeNormHours,
        MonthlySalary = line.MonthlySalary,
        MonthlyHours = line.MonthlyHours,
        Source = line.Source,
        SourceId = line.SourceId,
        IsAdjusted = line.IsAdjusted,
        AllocationPercent = line.AllocationPercent,
        PackagePrice = line.PackagePrice,
        PackageContent = line.PackageContent,
        ComponentSheetId = line.ComponentSheetId,
        ExcludedBaseLineIds = line.ExcludedBaseLineIds
    };

    /// <summary>
    /// The version a draft replaces when it is published: the version it was drafted from, else
    /// the product's current version; never the draft itself.
    /// </summary>
    public static CostSheet? PreviousVersionFor(CostSheet draft, CostSheet? previous, CostSheet? current)
    {
        var replaced = previous ?? current;
        return replaced?.Id == draft.Id ? null : replaced;
    }

    /// <summary>
    /// Publishes a draft: assigns the next version number, stamps the publication and flips the
    /// currency pointer. The previous current version (if any) stops being current but stays
    /// readable forever.
    /// </summary>
    /// <remarks>
    /// Not done in one transaction here — the caller owns that; the order matters (demote the old
    /// one first, else the "single current" unique index objects mid-flight).
    /// </remarks>
    /// <returns>The new version number.</returns>
    public static int Publish(CostSheet draft, CostSheet? previous, DateTime nowUtc,
        IReadOnlyDictionary<Guid, decimal> systemRates,
        CostSheetSigner? preparedBy = null,
        CostSheetSigner? approvedBy = null)
    {
        if (draft.Status != CostSheetStatus.Draft)
            throw new InvalidOperationException("Only a draft can be published.");

        var today = DateOnly.FromDateTime(nowUtc.ToLocalTime());
        foreach (var currencyId in CostSheetRates.UsedWithoutFixedRate(draft))
            if (systemRates.TryGetValue(currencyId, out var systemRate) && systemRate > 0)
                CostSheetRates.Set(draft, currencyId, systemRate, today);

        var next = (previous?.VersionNumber ?? 0) + 1;
        if (previous is not null) previous.IsCurrent = false;

        draft.Status = CostSheetStatus.Published;
        draft.VersionNumber = next;
        draft.IsCurrent = true;
        draft.PublishedAt = nowUtc;

        if (preparedBy is not null || approvedBy is not null)
            CostSheetSigners.Apply(draft, preparedBy, approvedBy);

        return next;
    }

    /// <summary>
    /// Compares two sheets the way a reader grades a change — by its effect before its content.
    /// </summary>
    /// <remarks>
    /// Figures are computed by the caller's calculator rather than read off <c>TotalCost</c>: a
    /// sheet can be edited without re-deriving, and the column is not authoritative.
    /// </remarks>
    public static async Task<DraftComparison> CompareAsync(
        Valdarex.Recipes.Abstractions.ICostSheetCalculator calculator,
        Enums.CostMarginFormula formula,
        CostSheet draft,
        CostSheet published,
        CancellationToken ct = default)
    {
        var from = (await calculator.CalculateAsync(published, formula, ct)).Rows;
        var to = (await calculator.CalculateAsync(draft, formula, ct)).Rows;

        return new DraftComparison(
            ContentDiffers: ContentSignature(draft) != ContentSignature(published),
            FiguresDiffer: RowSignature(from) != RowSignature(to),
            // Total cost + expenses is the actual bottom line, and this figure is read off
            // the headline; the adjusted price is "the price the client gets" — the published
            // value — so it is the one to compare when the sheet carries one.
            CostFrom: Math.Round(from.TotalCostAndExpenses, 2),
            CostTo: Math.Round(to.TotalCostAndExpenses, 2),
            PriceFrom: PriceOf(from),
            PriceTo: PriceOf(to));
    }

    private static decimal PriceOf(Recipes.ValueObjects.OfficialCostRows rows) =>
        Math.Round(rows.AdjustedPrice ?? rows.Price, 2);

    /// <summary>
    /// The previous version's rows to show beside the open version's, or null when there are none
    /// or they report the same figures (a base column equal to the new one says nothing).
    /// </summary>
    public static Recipes.ValueObjects.OfficialCostRows? BaseRowsToShow(
        Recipes.ValueObjects.OfficialCostRows rows, Recipes.ValueObjects.OfficialCostRows? baseRows) =>
        baseRows is not null && RowSignature(baseRows) != RowSignature(rows) ? baseRows : null;

    /// <summary>
    /// Clears <see cref="CostSheet.IsCurrent"/> from the sheets of <paramref name="lineages"/> that
    /// another current sheet of the list was drafted from: only the newest of a chain stays
    /// current. Returns the sheets it changed.
    /// </summary>
    public static IReadOnlyList<CostSheet> RepairSupersededCurrents(IReadOnlyList<CostSheet> lineages)
    {
        var superseded = lineages
            .Where(s => s.IsCurrent && s.PreviousVersionId is not null)
            .Select(s => s.PreviousVersionId!.Value)
            .ToHashSet();

        var changed = lineages.Where(s => s.IsCurrent && superseded.Contains(s.Id)).ToList();
        foreach (var sheet in changed)
            sheet.IsCurrent = false;
        return changed;
    }

    /// <summary>
    /// Every figure the rows report, in order — two reports of the same inputs produce the same string.
    /// </summary>
    private static string RowSignature(Recipes.ValueObjects.OfficialCostRows r) =>
        string.Join('|',
            new[]
            {
                r.Material, r.Inputs, r.Fuel, r.Energy, r.Water, r.DirectSalary, r.OtherDirect,
                r.ProductionOverhead, r.ProductionOverheadSalaries, r.TotalCost, r.AdminOverhead,
                r.AdminOverheadSalaries, r.Distribution, r.DistributionSalaries, r.Financial,
                r.OsdeFinancing, r.Taxes, r.TotalExpenses, r.TotalCostAndExpenses, r.Profit,
                r.Price, r.AdjustedPrice ?? -1m
            }.Select(v => Math.Round(v, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Everything that makes two sheets the same <i>content</i>: the header, the lines (in order)
    /// and the rates. Identity, ownership, status and audit stamps are excluded — they say a
    /// sheet <i>is</i> this version, not what it contains.
    /// </summary>
    public static string ContentSignature(CostSheet sheet)
    {
        var sb = new System.Text.StringBuilder();

        foreach (var p in typeof(CostSheet).GetProperties()
                     .Where(p => !NotCopied.Contains(p.Name) ||
                                 // …except this one, which NotCopied names for *copying* but
                                 // which is header content in every respect that matters here.
                                 p.Name == nameof(CostSheet.BaseCurrencyId))
                     .OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            // Derived and lookup-populated fields say nothing their inputs do not.
            if (p.Name is nameof(CostSheet.Lines) or nameof(CostSheet.Rates)
                or nameof(CostSheet.SuggestedPrice) or nameof(CostSheet.TotalCost)) continue;
            sb.Append(p.Name).Append('=').Append(Format(p.GetValue(sheet))).Append(';');
        }

        foreach (var line in sheet.Lines.OrderBy(l => l.SortOrder).ThenBy(l => l.Description, StringComparer.Ordinal))
        {
            sb.Append("\nL:");
            foreach (var p in typeof(CostSheetLine).GetProperties()
                         .Where(p => p.Name is not (nameof(CostSheetLine.Id) or nameof(CostSheetLine.CostSheetId)
                             or nameof(CostSheetLine.CreatedAt) or nameof(CostSheetLine.UpdatedAt)
                             or nameof(CostSheetLine.SortOrder)
                             or nameof(CostSheetLine.UnitCost)        // derived: redundant with the inputs
                             or nameof(CostSheetLine.IsSalary) or nameof(CostSheetLine.IsNorm)))
                         .OrderBy(p => p.Name, StringComparer.Ordinal))
                sb.Append(p.Name).Append('=').Append(Format(p.GetValue(line))).Append(';');
        }

        foreach (var rate in sheet.Rates.OrderBy(r => r.CurrencyId))
            sb.Append("\nR:").Append(rate.CurrencyId).Append('=').Append(Format(rate.Rate)).Append(';');

        return sb.ToString();
    }

    /// <summary>A value in a culture- and framework-version-stable form: doubles and decimals spelled out, dates in a fixed format, null distinct from empty.</summary>
    private static string Format(object? value) => value switch
    {
        null => string.Empty,
        decimal d => d.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture),
        DateTime dt => dt.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    private static readonly HashSet<string> NotCopied = new()
    {
        nameof(CostSheet.Id), nameof(CostSheet.OrganizationId),
        nameof(CostSheet.CreatedAt), nameof(CostSheet.UpdatedAt), nameof(CostSheet.DeletedAt), nameof(CostSheet.IsDeleted),
        nameof(CostSheet.IsCurrent), nameof(CostSheet.VersionNumber), nameof(CostSheet.PreviousVersionId),
        nameof(CostSheet.Status), nameof(CostSheet.PublishedAt),
        nameof(CostSheet.IsDraft), nameof(CostSheet.LastPrintedAt),
        nameof(CostSheet.Lines), nameof(CostSheet.Rates), nameof(CostSheet.BaseCurrencyId)
    };
}
