/*
 * Holds the pure rules for sheets linked into other sheets through Component lines. Every walk
 * reads sheets only through a resolve callback, and a null result is treated as a missing sheet
 * and skipped. Version chains are followed back through PreviousVersionId to a lineage root.
 * CanReference combines that root with an unbounded cycle search, kind and draft rules and a depth
 * count to accept or refuse a link. ExpandAll and Collect walk links recursively, multiplying link
 * quantities into copied lines and marking excluded branches, and RemapExclusions carries a link's
 * excluded ids over to a new base version.
 */
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// Composición de hojas de costo. Un relleno se integra a la hoja como líneas Componente que
/// apuntan a una versión concreta; esas líneas expanden recursivamente a sus propios ingredientes,
/// hasta cinco niveles.
///
/// Todo en dominio puro (sin EF ni I/O):
/// - La costura de materiales: convertir un relleno expandido en líneas de una hoja maestra.
/// - Las reglas de vinculación: ciclos (por linaje), hojas de gastos, borradores y profundidad.
/// - Las versiones: los rellenos se encocan por linaje, no por versión concreta (ver LineageRoot).
/// </summary>
public static class CostSheetComposition
{
    /// <summary>Niveles máximos de profundidad de hoja a hoja (política entre ambos dueños). El tope
    /// corta los hilos infinitos, no al linaje (ver <see cref="ContainsLineage"/>).</summary>
    public const int MaxDepth = 5;

    /// <summary>Separador de la leyenda de origen de cada línea ("Pan con masa de chipá › masa de
    /// chipá"). Un único lugar para que productora y copia hablen igual.</summary>
    public const string PathSeparator = " › ";

    /// <summary>
    /// Shared by ParseExcluded and FormatExcluded so stored text round-trips; with another
    /// separator, previously saved text would parse as one invalid token and be dropped.
    /// </summary>
    private const char IdSeparator = ';';

    /// <summary>
    /// A missing, zero or negative quantity counts as 1, so an unquantified link brings the linked
    /// sheet at full scale: Quantity 2.5 gives 2.5, while null or 0 gives 1.
    /// </summary>
    public static decimal QuantityOf(CostSheetLine line) =>
        line.Quantity is > 0 ? line.Quantity.Value : 1m;

    // ---------- Qué es cada línea ----------

    /// <summary>
    /// ¿Es una línea de gasto y no de materiales? Es todo tipo de línea que no sea insumo, compra,
    /// mano de obra ni componente. Todas se integran iguales, pero en otra sección: un bolsón o el
    /// sostenimiento de un servicio no son materiales del relleno, y meterlos entre los materiales los
    /// cuenta dos veces (pasan también por los gastos indirectos).
    /// </summary>
    public static bool IsExpenseType(CostSheetLineType type) =>
        type != CostSheetLineType.Ingredient && type != CostSheetLineType.Purchase
        && type != CostSheetLineType.Labor && type != CostSheetLineType.Component;

    /// <summary>¿Está integrada (por vínculo) alguna hoja de costo?</summary>
    public static bool HasComponents(CostSheet sheet) =>
        sheet.Lines.Any(l => l.Type == CostSheetLineType.Component);

    /// <summary>Ids de los rellenos integrados en esta hoja, en el orden de las líneas.</summary>
    public static IEnumerable<Guid> ComponentIdsOf(CostSheet sheet) =>
        sheet.Lines.Where(l => l.Type == CostSheetLineType.Component && l.ComponentSheetId.HasValue)
                   .Select(l => l.ComponentSheetId!.Value);

    // ---------- Linaje ----------

    /// <summary>
    /// A qué cocada pertenece una hoja: a la raíz de su cadena de versiones (la versión de la que
    /// sale todo, la 1). Así encocar el relleno vigente vale para todas las bases que se hicieron
    /// con sus versiones anteriores.
    ///
    /// Si una versión anterior ya no se resuelve, la raíz es el id de esa versión que falta.
    /// </summary>
    public static Guid LineageRoot(CostSheet sheet, Func<Guid, CostSheet?> resolve)
    {
        var current = sheet;
        // The starting id is seeded so that a chain leading back to the starting sheet also stops.
        var visited = new HashSet<Guid> { current.Id };
        while (current.PreviousVersionId is { } previous)
        {
            // On a repeated id the walk stops and the id of the last sheet reached is returned, so
            // a looping chain still yields a root.
            if (!visited.Add(previous)) break;      // blindaje contra vínculos viejos circulares
            var older = resolve(previous);
            // A gap ends the walk at the missing id, so every version above the same gap shares it
            // as root: with v3 → v2 → v1 and v2 unresolvable, v3's root is v2's id, while with all
            // resolvable it is v1's id.
            if (older is null) return previous;
            current = older;
        }
        return current.Id;
    }

    /// <summary>
    /// ¿Son versiones de la misma cocada? La productora elige con cuál encocan las bases.
    /// </summary>
    public static bool SameLineage(CostSheet a, CostSheet b, Func<Guid, CostSheet?> resolve) =>
        LineageRoot(a, resolve) == LineageRoot(b, resolve);

    /// <summary>
    /// ¿<paramref name="candidate"/> es una versión MÁS NUEVA de la misma cocada que
    /// <paramref name="other"/>? Es el test de desactualizada.
    /// </summary>
    public static bool IsNewerVersionOf(CostSheet candidate, CostSheet other, Func<Guid, CostSheet?> resolve) =>
        candidate.Id != other.Id
        && candidate.VersionNumber > other.VersionNumber
        && SameLineage(candidate, other, resolve);

    // ---------- Profundidad ----------

    /// <summary>Niveles de relleno debajo de la hoja.</summary>
    public static int DepthOf(CostSheet sheet, Func<Guid, CostSheet?> resolve) =>
        DepthOf(sheet, resolve, []);

    /// <summary>
    /// path holds only the sheets on the current branch, each removed on the way out, so a sheet
    /// reached through two sibling links is counted on both and only a loop back to an ancestor
    /// counts as a cycle.
    /// </summary>
    private static int DepthOf(CostSheet sheet, Func<Guid, CostSheet?> resolve, HashSet<Guid> path)
    {
        // MaxDepth + 1 makes every 1 + depth above it exceed the limit, so a loop below a chosen
        // version ends as TooDeep instead of recursing forever.
        if (!path.Add(sheet.Id))
            return MaxDepth + 1; // ciclo accidental: tratarlo como demasiado profundo

        var deepest = 0;
        foreach (var componentId in ComponentIdsOf(sheet))
        {
            var component = resolve(componentId);
            if (component is null) continue; // borrada por fuera: ya no cuenta
            // Depth is the longest chain of links: with A → B → C and C linking nothing, C gives
            // 0, B gives 1 and A gives 2.
            deepest = Math.Max(deepest, 1 + DepthOf(component, resolve, path));
        }
        path.Remove(sheet.Id);
        return deepest;
    }

    /// <summary>
    /// ¿Puede la hoja cocinarse con esta versión? Lo mira quien integra, con la hoja y la
    /// versión elegida ya resueltas. La resolución previa de notFound se deja en el llamador:
    /// aquí solo el dominio.
    /// </summary>
    public static ComponentCheck CanReference(CostSheet parent, CostSheet baseVersion, Func<Guid, CostSheet?> resolve)
    {
        // Computed once for both cycle tests; the checks run in a fixed order and the first that
        // fails decides, so a link that is both cyclic and too deep reports Cycle.
        var parentLineage = LineageRoot(parent, resolve);

        // Mira a la cocada, no a la versión: si la cocada de la version elegida pasa por la
        // hoja, usarla cerraria un ciclo aunque esa version no sea una de las suyas.
        if (LineageRoot(baseVersion, resolve) == parentLineage)
            return ComponentCheck.Cycle;           // autorreferencia

        // Ciclo INDIRECTO: la cocada ya está usada más abajo (la hoja A integra el relleno R y el
        // relleno cocina con A). Meterla cerraría un bucle infinito al costear. Se mira a la cocada
        // y no a la versión elegida: el ancestro puede estar integrado por otra versión que el
        // descendiente detectado no declaró.
        if (ContainsLineage(baseVersion, parentLineage, resolve, []))
            return ComponentCheck.Cycle;

        // Una hoja de gastos sólo se integra en una hoja de producto. En una hoja de gastos no se
        // integra nada: acepta solo líneas de gasto.
        if (baseVersion.IsExpenses && parent.Kind != CostSheetKind.Product)
            return ComponentCheck.NotAllowed;
        if (parent.IsExpenses)
            return ComponentCheck.NotAllowed;

        // Un complemento o una hoja de gastos en borrador se puede integrar con sus precios del
        // momento. Lo que se rechaza es una hoja de PRODUCIDO que quedó como borrador.
        if (baseVersion.IsDraft && !baseVersion.IsComplement && !baseVersion.IsExpenses)
            return ComponentCheck.NotPublished;

        // Counts the new link plus the levels under the chosen version: one with two nested levels
        // gives 3 and passes, one with five gives 6 and is TooDeep.
        var childDepth = 1 + DepthOf(baseVersion, resolve);
        return childDepth <= MaxDepth ? ComponentCheck.Ok : ComponentCheck.TooDeep;
    }

    /// <summary>
    /// ¿Hay un descendiente (vía sub-hojas) de la misma cocada que <paramref name="root"/>? El
    /// vínculo lo guarda el candidato, no su descendiente: cerrar el ciclo por el otro lado
    /// parecería legal y rompería el costeo.
    /// </summary>
    private static bool ContainsLineage(CostSheet sheet, Guid root, Func<Guid, CostSheet?> resolve, HashSet<Guid> seen)
    {
        // Sin tope de niveles a propósito: con el tope de cinco se cortaría el hilo antes de
        // encontrar el ciclo.
        if (!seen.Add(sheet.Id))
            return false;   // el hilo ya se miró: se cortan los bucles paralelos

        // seen is never emptied during the search, so each sheet is examined once across all
        // branches, which keeps diamond-shaped links from being rewalked and stops on loops.
        foreach (var componentId in ComponentIdsOf(sheet))
        {
            var component = resolve(componentId);
            if (component is null) continue;
            // A component matches when its own lineage is the target, so any version of the parent
            // found anywhere below counts; otherwise the search descends into it.
            if (LineageRoot(component, resolve) == root || ContainsLineage(component, root, resolve, seen))
                return true;
        }
        return false;
    }

    // ---------- Líneas excluidas (transitivas) ----------

    /// <summary>Ids base que esta línea excluye (hoy solo de líneas Componente). Nunca nulo.</summary>
    public static IReadOnlySet<Guid> ExcludedIds(CostSheetLine line) =>
        ParseExcluded(line.ExcludedBaseLineIds);

    /// <summary>Parsea la lista guardada (ids base separados por ';').</summary>
    public static IReadOnlySet<Guid> ParseExcluded(string? text)
    {
        var ids = new HashSet<Guid>();
        if (string.IsNullOrWhiteSpace(text)) return ids;
        // Blank tokens and surrounding spaces are dropped, tokens that are not GUIDs are skipped
        // without error, and repeats collapse into one entry.
        foreach (var token in text.Split(IdSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Guid.TryParse(token, out var id)) ids.Add(id);
        return ids;
    }

    /// <summary>Serializa: ids únicos ordenados, separados por ';'. Vacío → null (columna limpia).</summary>
    public static string? FormatExcluded(IEnumerable<Guid> ids)
    {
        // Sorting by Guid order makes the same set always produce the same text; an empty set
        // becomes null rather than an empty string.
        var sorted = ids.Distinct().OrderBy(i => i).ToList();
        return sorted.Count == 0 ? null : string.Join(IdSeparator, sorted);
    }

    /// <summary>Reemplaza la lista de exclusiones de la línea (normalizada al guardar).</summary>
    public static void WithExcluded(CostSheetLine line, IEnumerable<Guid> ids) =>
        line.ExcludedBaseLineIds = FormatExcluded(ids);

    // ---------- Expansión (costura) ----------

    /// <summary>
    /// Lo que entra a esta hoja por vínculos: sus componentes expandidas recursivamente, en el
    /// orden y con las cantidades del vínculo. Solo lo integrado (las líneas excluidas no se
    /// incluyen). Los ciclos se cortan con un freno anti-bucle por hoja; la profundidad máxima (5)
    /// corta la recursión.
    /// </summary>
    public static IReadOnlyList<ExpandedLine> Expand(CostSheet sheet, Func<Guid, CostSheet?> resolve) =>
        [.. ExpandAll(sheet, resolve).Where(e => !e.IsExcluded)];

    /// <summary>
    /// Como Expand pero incluye también las líneas excluidas, marcadas con su bandera. La
    /// productora ve qué de los vínculos está apagado (porque excluyeron una línea) en vez de
    /// deberlo inferir; la copia oficial usa Expand, que se queda «sólo lo integrado».
    /// </summary>
    public static IReadOnlyList<ExpandedLine> ExpandAll(CostSheet sheet, Func<Guid, CostSheet?> resolve)
    {
        // Only the sheet's Component lines are walked, in SortOrder; its own ingredient, labour
        // and expense lines are not part of the result.
        var result = new List<ExpandedLine>();
        foreach (var line in sheet.Lines.Where(l => l.Type == CostSheetLineType.Component)
                                        .OrderBy(l => l.SortOrder))
        {
            // A link with no sheet id, or one the resolver cannot find, contributes nothing.
            if (line.ComponentSheetId is not { } id) continue;
            var child = resolve(id);
            if (child is null) continue; // hoja inexistente o ya no visible
            // Each link starts its walk with its own quantity as scale, a path holding both sheet
            // names and its line id as topLineId, so every expanded line traces to its link;
            // visiting starts with the parent so a child linking back stops there.
            Collect(child, QuantityOf(line), sheet.Name + PathSeparator + child.Name, line.Id,
                    resolve, result, depth: 1, visiting: [sheet.Id],
                    excluded: ExcludedIds(line), parentExcluded: false,
                    // Lo integrado de una base de gastos son GASTOS, y tienen yield aparte: un bolsón
                    // de 500 unidades no es 500 bolsones por cada pan, es el bolsón que alcanza para
                    // los panes que se hacen en un lapso.
                    volume: sheet.MonthlyVolume);
        }
        return result;
    }

    private static void Collect(CostSheet child, decimal scale, string path, Guid topLineId,
        Func<Guid, CostSheet?> resolve, List<ExpandedLine> into, int depth, HashSet<Guid> visiting,
        IReadOnlySet<Guid> excluded, bool parentExcluded, decimal? volume = null)
    {
        // Depth 1 is the directly linked sheet, so at most MaxDepth levels are copied; visiting
        // holds the current branch only, so reaching an ancestor again ends that branch silently.
        if (depth > MaxDepth || !visiting.Add(child.Id))
            return; // profundidad máxima o ciclo accidental

        // Una base de GASTOS se integra en la sección de gastos: sus líneas son gastos. Sólo en el
        // primer nivel.
        var childIsExpenses = depth == 1 && child.IsExpenses;

        // Lines are copied in SortOrder, and excluded ones are still added with their flag set so
        // ExpandAll can show them.
        foreach (var line in child.Lines.OrderBy(l => l.SortOrder))
        {
            // Una línea excluida corta esa rama entera: se marca, y su sub-hoja se expande
            // marcada también.
            var lineExcluded = parentExcluded || excluded.Contains(line.Id);
            // Expense lines of a directly linked expenses sheet go in unscaled with the parent's
            // monthly volume as yield; expense-type lines anywhere else match no case below and
            // are left out.
            if (childIsExpenses && IsExpenseType(line.Type))
                into.Add(new ExpandedLine(AtVolume(line, volume), path, topLineId, line.Id, lineExcluded));
            else
                switch (line.Type)
                {
                    case CostSheetLineType.Ingredient:
                    case CostSheetLineType.Labor:
                    case CostSheetLineType.Purchase:
                        into.Add(new ExpandedLine(Scaled(line, scale), path, topLineId, line.Id, lineExcluded));
                        break;
                    case CostSheetLineType.Component:
                        // A nested link whose sheet cannot be resolved is dropped together with
                        // its whole subtree.
                        if (line.ComponentSheetId is { } nestedId && resolve(nestedId) is { } nested)
                        {
                            // Excluir «en cascada»: al expandir otra línea de esta hoja se solapan las
                            // exclusiones (esta y las suyas). Solo afecta a la copia, no al vínculo.
                            var cascaded = excluded.Union(ExcludedIds(line)).ToHashSet();
                            // Scale multiplies down the chain: a link of 2 to a sheet holding a
                            // link of 3 scales the inner lines by 6; lineExcluded becomes
                            // parentExcluded, so an excluded Component line marks its entire
                            // subtree.
                            Collect(nested, scale * QuantityOf(line),
                                    path + PathSeparator + nested.Name, topLineId,
                                    resolve, into, depth + 1, visiting, cascaded, lineExcluded);
                        }
                        break;
                }
        }

        // Removing the sheet on the way out lets another branch expand it again, so a sheet linked
        // twice contributes its lines twice.
        visiting.Remove(child.Id);
    }

    /// <summary>
    /// Un gasto de una base de gastos, en su escala. Un bolsón de 1 u no es un bolsón por panqueque:
    /// dura un lapso de producción, así que su rendimiento es el volumen mensual que la productora
    /// declara en la hoja. Sin volumen (o con 0) queda el rendimiento propio de la línea.
    /// </summary>
    private static CostSheetLine AtVolume(CostSheetLine line, decimal? volume)
    {
        // Scale 1 only makes a detached copy with cost and quantity as stored; a monthly volume of
        // 500 sets yield to 500, while null or 0 keeps the line's own yield.
        var scaled = Scaled(line, 1m);
        if (volume is > 0) scaled.Yield = volume.Value;
        return scaled;
    }

    // ---------- Remapeo de exclusiones al versionar ----------

    /// <summary>
    /// Reemapea, tras versionar <paramref name="line"/> de <paramref name="oldBase"/> a
    /// <paramref name="newBase"/>, las exclusiones de la línea, que apuntan
    /// a líneas de la base vieja:
    /// 1) por identidad en la base nueva (si la línea copiada conservó el Id, queda igual);
    /// 2) por semejanza —mismo tipo, misma procedencia (producto o fuente) y misma descripción,
    ///    tolerante a mayúsculas— cuando no se conservó el Id (p. ej. nueva versión rehecha a mano).
    /// Las que no encajan en ninguna se descartan (su línea ya no existe).
    /// </summary>
    public static void RemapExclusions(CostSheetLine line, CostSheet oldBase, CostSheet newBase, Func<Guid, CostSheet?> resolve)
    {
        var excluded = ExcludedIds(line);
        // With nothing excluded the stored text is left exactly as it was.
        if (excluded.Count == 0) return;

        // Both bases are flattened with their sub-sheets, because an exclusion can point at a line
        // at any nested level.
        var oldLines = Flatten(oldBase, resolve);
        var newLines = Flatten(newBase, resolve);
        // taken lets each new line stand for at most one old exclusion, so two similar old lines
        // are not both mapped onto one new line.
        var taken = new HashSet<Guid>();
        var kept = new List<Guid>();

        foreach (var id in excluded)
        {
            if (newLines.Any(l => l.Id == id)) { kept.Add(id); taken.Add(id); continue; }
            var old = oldLines.FirstOrDefault(l => l.Id == id);
            // An id found in neither base is discarded.
            if (old is null) continue;
            // The first unclaimed new line with the same type, product, source and
            // case-insensitive description takes the exclusion; if none fits, it is dropped.
            var match = newLines.FirstOrDefault(l => !taken.Contains(l.Id) && SameThing(l, old));
            if (match is not null) { taken.Add(match.Id); kept.Add(match.Id); }
        }

        // Goes through FormatExcluded, so the result is deduplicated and sorted, and becomes null
        // when nothing survived.
        WithExcluded(line, kept);
    }

    private static bool SameThing(CostSheetLine a, CostSheetLine b) =>
        a.Type == b.Type
        && a.ProductId == b.ProductId
        && a.SourceId == b.SourceId
        && string.Equals(a.Description, b.Description, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Líneas de una hoja y, recursivamente, las propias de sus sub-hojas.</summary>
    private static List<CostSheetLine> Flatten(CostSheet root, Func<Guid, CostSheet?> resolve)
    {
        var all = new List<CostSheetLine>();
        var seen = new HashSet<Guid>();
        void Walk(CostSheet s, int depth)
        {
            // seen is never cleared, so each sheet's lines are listed once even when reached
            // through several links; the depth cap is the same as in Collect.
            if (depth > MaxDepth || !seen.Add(s.Id)) return;
            // Lines are taken in stored order, not SortOrder, and a Component line itself is
            // listed before its sub-sheet's lines.
            foreach (var l in s.Lines)
            {
                all.Add(l);
                if (l.Type == CostSheetLineType.Component && l.ComponentSheetId is { } cid && resolve(cid) is { } c)
                    Walk(c, depth + 1);
            }
        }
        Walk(root, 1);
        return all;
    }

    /// <summary>
    /// Keeps the source Id so exclusions and expanded lines refer to their origin; only TotalCost,
    /// UnitCostInLineCurrency, Quantity and TimeNormHours are multiplied, so a TotalCost of 10 at
    /// scale 6 becomes 60 and a null Quantity stays null. ComponentSheetId and ExcludedBaseLineIds
    /// are not copied.
    /// </summary>
    private static CostSheetLine Scaled(CostSheetLine line, decimal scale) => new()
    {
        Id = line.Id,
        CostSheetId = line.CostSheetId,
        Type = line.Type,
        ProductId = line.ProductId,
        Description = line.Description,
        PurchaseUnitLabel = line.PurchaseUnitLabel,
        TotalCost = line.TotalCost * scale,
        CurrencyId = line.CurrencyId,
        Yield = line.Yield,
        UnitCostInLineCurrency = line.UnitCostInLineCurrency * scale,
        Quantity = line.Quantity * scale,
        UnitOfMeasureId = line.UnitOfMeasureId,
        UnitPrice = line.UnitPrice,
        Workers = line.Workers,
        HourlyWage = line.HourlyWage,
        ExtraPayPerHour = line.ExtraPayPerHour,
        TimeNormHours = line.TimeNormHours * scale,
        MonthlySalary = line.MonthlySalary,
        MonthlyHours = line.MonthlyHours,
        PackagePrice = line.PackagePrice,
        PackageContent = line.PackageContent,
        Source = line.Source,
        SourceId = line.SourceId,
        IsAdjusted = line.IsAdjusted,
        AllocationPercent = line.AllocationPercent,
        SortOrder = line.SortOrder,
    };
}
