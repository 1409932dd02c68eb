/*
 * Propagates a new cost sheet version up through every sheet that uses it or an earlier version of
 * it as a component. UpdateDependentsAsync starts the recursive ProcessAsync with a visited set
 * that already holds the base id. ProcessAsync finds the dependents of the base's version chain
 * and handles current published dependents first. For each one it repoints a draft to the base,
 * recalculates it, publishes it, and recurses with it as the new base. Plain drafts are then only
 * repointed. The visited set and the result list are shared across all recursion levels, which
 * stops cycles and duplicate entries.
 */
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
namespace Valdarex.Recipes;

/// <summary>
/// Actualización en cascada de las fichas que usan una ficha como componente, desde una versión
/// nueva: cada vigente dependiente publica una versión nueva (partiendo de su borrador o de uno
/// nuevo) que apunta a la nueva base; los borradores dependientes solo se repuntan.
/// Propaga hacia arriba hasta 5 niveles y evita ciclos.
/// </summary>
public sealed class CostSheetCascade
{
    /// <summary>
    /// The tag repository is optional; without it, newly started drafts get no tag links copied.
    /// </summary>
    public CostSheetCascade(
        ICostSheetRepository sheets,
        ICostSheetCalculator calculator,
        ICostSheetTagRepository? tags = null)
    {
        _sheets = sheets;
        _calculator = calculator;
        _tags = tags;
    }

    /// <summary>Actualiza en cascada las fichas que usan <paramref name="newBase"/> como componente.</summary>
    public async Task<CascadeResult> UpdateDependentsAsync(
        CostSheet newBase,
        CostMarginFormula formula,
        Func<string, int, string> noteFor,
        CancellationToken ct = default)
    {
        List<CascadeUpdate> list = new List<CascadeUpdate>();

        // Seeding the visited set with the base id keeps the base from ever being processed as its
        // own dependent.
        await ProcessAsync(
            newBase,
            formula,
            noteFor,
            list,
            new HashSet<Guid>
            {
                newBase.Id
            },
            0,
            ct);

        return new CascadeResult(list);
    }

    /// <summary>Fichas que usan <paramref name="newBase"/> como componente (borradores y vigentes no borrados).</summary>
    public async Task<IReadOnlyList<CostSheet>> DependentsAsync(CostSheet newBase, CancellationToken ct = default)
    {
        // The set holds the base and its previous versions; removing the base means only sheets
        // still pointing at older versions are found. For example, base v3 with chain v2 and v1
        // gives {v2, v1}.
        HashSet<Guid> ids = await LineageIdsAsync(newBase, ct);
        ids.Remove(newBase.Id);

        if (ids.Count == 0)
        {
            return Array.Empty<CostSheet>();
        }

        List<CostSheet> list = new List<CostSheet>();
        IEnumerable<CostSheet> dependentsOfVersions = await _sheets.GetDependentsOfVersionsAsync(ids, ct);

        // Keeps sheets that are not deleted and are either drafts or current; superseded published
        // versions are dropped.
        list.AddRange(dependentsOfVersions.Where(delegate(CostSheet s)
        {
            bool flag;

            if (!s.DeletedAt.HasValue)
            {
                if (!s.IsDraft)
                {
                    flag = s.IsCurrent;
                }
                else
                {
                    flag = true;
                }
            }
            else
            {
                flag = false;
            }

            return flag;
        }));

        return list;
    }

    private async Task ProcessAsync(
        CostSheet newBase,
        CostMarginFormula formula,
        Func<string, int, string> noteFor,
        List<CascadeUpdate> updated,
        HashSet<Guid> done,
        int depth,
        CancellationToken ct)
    {
        // The top call runs at depth 0 and each publication recurses at depth + 1, so at most five
        // levels of dependents are updated.
        if (depth >= 5)
        {
            return;
        }

        HashSet<Guid> lineage = await LineageIdsAsync(newBase, ct);
        IReadOnlyList<CostSheet> dependents = await DependentsAsync(newBase, ct);
        Func<CostSheet, bool> func =

            delegate(CostSheet d)
            {
                bool isCurrent;

                if (!d.IsDraft)
                {
                    isCurrent = d.IsCurrent;
                }
                else
                {
                    isCurrent = false;
                }

                return isCurrent;
            };

        // Current sheets are handled before drafts. An existing draft that gets published here is
        // added to the visited set, so the draft pass below skips it instead of repointing it a
        // second time.
        foreach (CostSheet current in dependents.Where(func))
        {
            // A false result means this sheet was already handled somewhere in the cascade, which
            // also breaks cycles between sheets.
            if (!done.Add(current.Id))
            {
                continue;
            }

            CostSheet existingDraft = await _sheets.GetDraftAsync(current.ProductId, current.Id, ct);
            // An existing draft of the current sheet is reused; otherwise a fresh draft is started
            // from it.
            CostSheet draft = existingDraft ?? CostSheetVersioning.StartDraft(current);
            done.Add(draft.Id);

            await RepointAsync(draft, lineage, newBase, ct);

            CostSheetCalculationResult result =
                await _calculator.CalculateAsync(draft, formula, ct);

            int number = CostSheetVersioning.Publish(
                draft,
                current,
                DateTime.UtcNow,
                new Dictionary<Guid, decimal>(),
                null,
                null);

            // The note is built from the base's name and version number, after publishing.
            draft.Notes = noteFor(newBase.Name, newBase.VersionNumber);
            draft.TotalCost = result.TotalUnitCost;
            // If the calculator gives no suggested price, the draft keeps its previous one.
            draft.SuggestedPrice = result.SuggestedPrice ?? draft.SuggestedPrice;
            draft.UpdatedAt = DateTime.UtcNow;
            current.UpdatedAt = DateTime.UtcNow;
            await _sheets.SaveAsync(current, ct);
            await _sheets.SaveAsync(draft, ct);

            // Tag links are copied only onto drafts started in this call, never onto a reused
            // draft.
            if (existingDraft == null && _tags != null)
            {
                await _tags.CopyLinksAsync(
                    current.OrganizationId,
                    current.Id,
                    draft.Id,
                    ct);
            }

            updated.Add(new CascadeUpdate(draft.Id, draft.Name, number));

            // The just-published version becomes the base for the next level, sharing the same
            // visited set and result list.
            await ProcessAsync(draft, formula, noteFor, updated, done, depth + 1, ct);
        }

        // Drafts are repointed and saved without publishing, so their entry carries no version
        // number.
        foreach (CostSheet current in from d in dependents
                                      where d.IsDraft
                                      select d)
        {
            if (!done.Add(current.Id))
            {
                continue;
            }

            await RepointAsync(current, lineage, newBase, ct);
            current.UpdatedAt = DateTime.UtcNow;
            await _sheets.SaveAsync(current, ct);
            updated.Add(new CascadeUpdate(current.Id, current.Name, null));
        }
    }

    /// <summary>
    /// Walks the PreviousVersionId chain from the base. It stops when there is no previous id, when
    /// an id repeats (a loop in the chain), or when the previous sheet cannot be loaded.
    /// </summary>
    private async Task<HashSet<Guid>> LineageIdsAsync(CostSheet newBase, CancellationToken ct)
    {
        HashSet<Guid> ids = new HashSet<Guid>
        {
            newBase.Id
        };

        Guid? previousVersionId = newBase.PreviousVersionId;

        while (true)
        {
            if (!previousVersionId.HasValue)
            {
                break;
            }

            Guid value = previousVersionId.GetValueOrDefault();

            if (!ids.Add(value))
            {
                break;
            }

            CostSheet? previous = (await _sheets.GetComponentsAsync([value], ct)).FirstOrDefault();
            previousVersionId = previous?.PreviousVersionId;
        }

        return ids;
    }

    private async Task RepointAsync(
        CostSheet sheet,
        HashSet<Guid> lineage,
        CostSheet newBase,
        CancellationToken ct)
    {
        // Selects component lines that point to an older version in the lineage; lines already
        // pointing at the base are left alone.
        List<CostSheetLine> lines = sheet.Lines
            .Where(
                delegate(CostSheetLine l)
                {
                    if (l.Type == CostSheetLineType.Component)
                    {
                        Guid? componentSheetId = l.ComponentSheetId;
                        if (componentSheetId.HasValue)
                        {
                            Guid guid = componentSheetId.GetValueOrDefault();
                            return lineage.Contains(guid) && guid != newBase.Id;
                        }
                    }

                    return false;
                })
            .ToList();

        if (lines.Count == 0)
        {
            return;
        }

        // The lookup map merges the sheet's components with the base's components, letting the
        // base's entries win, and then adds the base itself. Exclusions can then be resolved
        // against both the old and the new structure.
        IReadOnlyDictionary<Guid, CostSheet> costSheets =
            await CostSheetLoader.LoadComponentsAsync(_sheets, sheet, ct);

        Dictionary<Guid, CostSheet> known = new Dictionary<Guid, CostSheet>(costSheets);

        foreach (KeyValuePair<Guid, CostSheet> keyValuePair in await CostSheetLoader.LoadComponentsAsync(
                     _sheets,
                     newBase,
                     ct))
        {
            keyValuePair.Deconstruct(out var key, out var value);
            known[key] = value;
        }

        known[newBase.Id] = newBase;

        Func<Guid, CostSheet?> getSheet = (Guid id) => known.GetValueOrDefault(id);

        foreach (CostSheetLine costSheetLine in lines)
        {
            // This is the older version the line currently points to. When it cannot be found, its
            // exclusions are set to an empty list, because they cannot be mapped onto the new
            // base.
            CostSheet? component = getSheet(costSheetLine.ComponentSheetId!.Value);

            if (component != null)
            {
                CostSheetComposition.RemapExclusions(costSheetLine, component, newBase, getSheet);
            }
            else
            {
                CostSheetComposition.WithExcluded(costSheetLine, Array.Empty<Guid>());
            }

            // The line is repointed only after its exclusions are remapped, since the remapping
            // uses the old component.
            costSheetLine.ComponentSheetId = new Guid?(newBase.Id);
            costSheetLine.Description = newBase.Name;
            costSheetLine.UpdatedAt = DateTime.UtcNow;
        }
    }

    private readonly ICostSheetRepository _sheets;

    private readonly ICostSheetCalculator _calculator;

    private readonly ICostSheetTagRepository? _tags;
}
