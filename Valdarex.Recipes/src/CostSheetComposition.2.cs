using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// Reglas de composición de la cadena de costos: líneas <see cref="CostSheetLineType.Component"/>
/// que incorporan el costo vivo de otra hoja publicada, recursivo hasta <see cref="MaxDepth"/>
/// niveles, con anti-ciclo por acumulación de identidades.
/// Funciones puras: el llamador resuelve instancias y arma el resolver de ids; aquí solo
/// se decide identidad, estado, profundidad y ciclos, de modo que toda la lógica se prueba sin BD.
/// </summary>
public static class CostSheetComposition
{
    /// <summary>Profundidad máxima de anidamiento (diseño: 5 niveles).</summary>
    public const int MaxDepth = 5;

    /// <summary>Separador del camino de origen, p.ej. <c>Catálogo › Acero › Troquelado</c>.</summary>
    public const string PathSeparator = " › ";

    /// <summary>Separador de ids dentro de la marca <see cref="CostSheetLine.ExcludedBaseLineIds"/>.</summary>
    private const char IdSeparator = ';';

    /// <summary>Cantidad efectiva del componente (1 cuando <c>Quantity</c> es nula o no positiva).</summary>
    public static decimal QuantityOf(CostSheetLine line) =>
        line.Quantity is > 0 ? line.Quantity.Value : 1m;

    /// <summary>¿La hoja tiene al menos un componente? (su "valor agregado" propio).</summary>
    public static bool HasComponents(CostSheet sheet) =>
        sheet.Lines.Any(l => l.Type == CostSheetLineType.Component);

    /// <summary>Hojas que componen las líneas de <paramref name="sheet"/> (ids nunca nulos).</summary>
    public static IEnumerable<Guid> ComponentIdsOf(CostSheet sheet) =>
        sheet.Lines.Where(l => l.Type == CostSheetLineType.Component)
                   .Select(l => l.ComponentSheetId!.Value);

    /// <summary>
    /// Id raíz de la cadena <see cref="CostSheet.PreviousVersionId"/> (su Id propio cuando no
    /// tiene antecesora). Las versiones son instancias distintas: la identidad "somos <b>la
    /// misma hoja</b>" pide recorrer la cadena, no comparar ids. <paramref name="resolve"/>
    /// resuelve ancestros ya cargados y, si uno falta, la cadena se detiene en ese id: es
    /// mejor identidad parcial ante datos incompletos que reventar o recorrer infinito.
    /// </summary>
    public static Guid LineageRoot(CostSheet sheet, Func<Guid, CostSheet?> resolve)
    {
        var current = sheet;
        var seen = new HashSet<Guid> { current.Id };

        while (current.PreviousVersionId is { } previousId)
        {
            if (!seen.Add(previousId)) break; // defensa contra cadenas corruptas (ciclos)
            var previous = resolve(previousId);
            if (previous is null) return previousId;
            current = previous;
        }

        return current.Id;
    }

    /// <summary>
    /// ¿<paramref name="a"/> y <paramref name="b"/> son la misma hoja (mismo linaje)?
    /// El anti-ciclo por identidad acumulada (<see cref="CanReference"/>) se apoya en esto.
    /// </summary>
    public static bool SameLineage(CostSheet a, CostSheet b, Func<Guid, CostSheet?> resolve) =>
        LineageRoot(a, resolve) == LineageRoot(b, resolve);

    /// <summary>
    /// ¿<paramref name="candidate"/> es una versión posterior de <paramref name="other"/>?
    /// Criterio: <c>candidate.VersionNumber &gt; other.VersionNumber</c> y misma
    /// identidad (linaje), no simple cadena fila a fila.
    /// </summary>
    public static bool IsNewerVersionOf(CostSheet candidate, CostSheet other,
        Func<Guid, CostSheet?> resolve) =>
        candidate.Id != other.Id
        && candidate.VersionNumber > other.VersionNumber
        && SameLineage(candidate, other, resolve);

    /// <summary>
    /// Niveles que <paramref name="sheet"/> aporta bajo una referencia nueva hacia ella:
    /// sin componentes aporta 0; de lo contrario el máximo de <c>1 +</c> la profundidad de cada
    /// componente resuelto. Si la cadena <b>desciende de sí misma</b> aporta un valor
    /// centinela (<c>MaxDepth + 1</c>) para que nada que la embeba pueda referenciarse:
    /// capa de seguridad del anti-ciclo (<see cref="CanReference"/> impide crearlos).
    /// </summary>
    public static int DepthOf(CostSheet sheet, Func<Guid, CostSheet?> resolve) =>
        DepthOf(sheet, resolve, path: new HashSet<Guid>());

    private static int DepthOf(CostSheet sheet, Func<Guid, CostSheet?> resolve, HashSet<Guid> path)
    {
        if (!path.Add(sheet.Id)) return MaxDepth + 1; // ciclo: centinela

        var max = 0;
        foreach (var componentId in ComponentIdsOf(sheet))
        {
            var component = resolve(componentId);
            if (component is null) continue; // no resuelto: no aporta niveles
            max = Math.Max(max, 1 + DepthOf(component, resolve, path));
        }
        path.Remove(sheet.Id);
        return max;
    }

    /// <summary>
    /// ¿Se puede referenciar la hoja como componente de <paramref name="parent"/>?
    /// Falsos: misma identidad o descendiente suyo (componente oculto anidado ⇒ ciclo),
    /// sin publicación (Borrador sin complemento) o profundidad superior al límite.
    /// </summary>
    public static ComponentCheck CanReference(CostSheet parent, CostSheet baseVersion,
        Func<Guid, CostSheet?> resolve)
    {
        var parentRoot = LineageRoot(parent, resolve);
        if (LineageRoot(baseVersion, resolve) == parentRoot)
            return ComponentCheck.Cycle; // incluye referenciar la propia hoja/linaje

        if (ContainsLineage(baseVersion, parentRoot, resolve, []))
            return ComponentCheck.Cycle; // algún descendiente ya nos referencia (a=b y b=a)

        if (baseVersion.IsDraft && !baseVersion.IsComplement)
            return ComponentCheck.NotPublished;

        return 1 + DepthOf(baseVersion, resolve) <= MaxDepth
            ? ComponentCheck.Ok
            : ComponentCheck.TooDeep;
    }

    /// <summary>¿La hoja (o un descendiente) es del linaje <paramref name="root"/>?</summary>
    private static bool ContainsLineage(CostSheet sheet, Guid root,
        Func<Guid, CostSheet?> resolve, HashSet<Guid> seen)
    {
        if (!seen.Add(sheet.Id)) return false;

        foreach (var componentId in ComponentIdsOf(sheet))
        {
            var component = resolve(componentId);
            if (component is null) continue;
            if (LineageRoot(component, resolve) == root
                || ContainsLineage(component, root, resolve, seen))
                return true;
        }
        return false;
    }

    /// <summary>Ids hoja de la base excluidos en una línea componente (vacío si no tiene).</summary>
    public static IReadOnlySet<Guid> ExcludedIds(CostSheetLine line) =>
        ParseExcluded(line.ExcludedBaseLineIds);

    /// <summary>Parsea la marca serializada en <see cref="CostSheetLine.ExcludedBaseLineIds"/>.</summary>
    public static IReadOnlySet<Guid> ParseExcluded(string? text)
    {
        var ids = new HashSet<Guid>();
        if (string.IsNullOrWhiteSpace(text)) return ids;

        foreach (var part in text.Split(IdSeparator,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Guid.TryParse(part, out var id)) ids.Add(id);
        }
        return ids;
    }

    /// <summary>Serializa ids en la marca de exclusión (cadena ordenada; null si vacío).</summary>
    public static string? FormatExcluded(IEnumerable<Guid> ids)
    {
        var ordered = ids.Distinct().OrderBy(i => i).ToList();
        return ordered.Count == 0
            ? null
            : string.Join(IdSeparator, ordered);
    }

    /// <summary>Fija en <paramref name="line"/> los ids como excluidos (el set manda, no acumula).</summary>
    public static void WithExcluded(CostSheetLine line, IEnumerable<Guid> ids) =>
        line.ExcludedBaseLineIds = FormatExcluded(ids);

    /// <summary>
    /// Líneas expandidas de la hoja <b>sin las excluidas</b> (lo que alimentan
    /// costos y precio). Las exclusiones se suman a lo largo de la cadena y actúan en cascada:
    /// excluir un descendiente excluye también a sus propios hijos.
    /// </summary>
    public static IReadOnlyList<ExpandedLine> Expand(CostSheet sheet,
        Func<Guid, CostSheet?> resolve) =>
        [.. ExpandAll(sheet, resolve).Where(e => !e.IsExcluded)];

    /// <summary>
    /// Expansión completa, también de líneas excluidas (marcadas <see cref="ExpandedLine.IsExcluded"/>):
    /// el drill-down y la descomposición las muestran tachadas. Cantidad = (cantidad de la línea
    /// en su base) × producto de las cantidades de las líneas componente que llevan a ella.
    /// Se omiten los componentes que el resolver no encuentra, con defensa de profundidad y ciclo.
    /// </summary>
    public static IReadOnlyList<ExpandedLine> ExpandAll(CostSheet sheet,
        Func<Guid, CostSheet?> resolve)
    {
        var result = new List<ExpandedLine>();
        foreach (var line in sheet.Lines.Where(l => l.Type == CostSheetLineType.Component)
                                        .OrderBy(l => l.SortOrder))
        {
            if (line.ComponentSheetId is not { } componentId) continue;
            var component = resolve(componentId);
            if (component is null) continue;

            Collect(component, QuantityOf(line), sheet.Name + PathSeparator + component.Name,
                line.Id, resolve, result, depth: 1, visiting: [sheet.Id],
                excluded: ExcludedIds(line), parentExcluded: false);
        }
        return result;
    }

    private static void Collect(CostSheet baseSheet, decimal scale, string path, Guid topLineId,
        Func<Guid, CostSheet?> resolve, List<ExpandedLine> into, int depth,
        HashSet<Guid> visiting, IReadOnlySet<Guid> excluded, bool parentExcluded)
    {
        if (depth > MaxDepth || !visiting.Add(baseSheet.Id)) return;

        foreach (var line in baseSheet.Lines.OrderBy(l => l.SortOrder))
        {
            var isExcluded = parentExcluded || excluded.Contains(line.Id);

            switch (line.Type)
            {
                case CostSheetLineType.Product or CostSheetLineType.Process
                    or CostSheetLineType.Purchase:
                    into.Add(new ExpandedLine(Scaled(line, scale), path, topLineId,
                        line.Id, isExcluded));
                    break;

                case CostSheetLineType.Component:
                    // Descendiente: arrastra sus propias exclusiones (y la cascada del padre).
                    if (line.ComponentSheetId is not { } componentId) break;
                    var component = resolve(componentId);
                    if (component is null) break;

                    var subExcluded = excluded.Union(ExcludedIds(line)).ToHashSet();
                    Collect(component, scale * QuantityOf(line),
                        path + PathSeparator + component.Name, topLineId, resolve, into,
                        depth + 1, visiting, subExcluded, isExcluded);
                    break;
            }
        }

        visiting.Remove(baseSheet.Id);
    }

    /// <summary>
    /// Remapeo de exclusiones al cambiar el padre a una nueva versión de la base: una exclusión
    /// cuya línea sigue presente en la nueva base se conserva; si no, se busca en la anterior y
    /// se reancla a la línea del <b>mismo thing</b> (tipo, producto/fuente y descripción) en la
    /// nueva. Sin match: la exclusión muere en silencio. El set resultante se fija con
    /// <see cref="WithExcluded"/>.
    /// </summary>
    public static void RemapExclusions(CostSheetLine line, CostSheet oldBase, CostSheet newBase,
        Func<Guid, CostSheet?> resolve)
    {
        var excluded = ExcludedIds(line);
        if (excluded.Count == 0) return;

        var oldLines = Flatten(oldBase, resolve);
        var newLines = Flatten(newBase, resolve);
        var taken = new HashSet<Guid>();
        var remapped = new List<Guid>();

        foreach (var id in excluded)
        {
            if (newLines.Any(l => l.Id == id)) // la misma línea sigue presente
            {
                remapped.Add(id);
                taken.Add(id);
                continue;
            }

            var old = oldLines.FirstOrDefault(l => l.Id == id);
            if (old is null) continue;

            var match = newLines.FirstOrDefault(l => !taken.Contains(l.Id) && SameThing(l, old));
            if (match is not null)
            {
                taken.Add(match.Id);
                remapped.Add(match.Id);
            }
        }

        WithExcluded(line, remapped);
    }

    /// <summary>Mismo "thing" estable: mismo tipo, misma referencia (<c>ProductId</c>/<c>SourceId</c>) y descripción.</summary>
    private static bool SameThing(CostSheetLine a, CostSheetLine b) =>
        a.Type == b.Type && a.ProductId == b.ProductId && a.SourceId == b.SourceId
        && string.Equals(a.Description, b.Description, StringComparison.CurrentCultureIgnoreCase);

    private static List<CostSheetLine> Flatten(CostSheet root, Func<Guid, CostSheet?> resolve)
    {
        var all = new List<CostSheetLine>();
        var seen = new HashSet<Guid>();
        void Walk(CostSheet s, int depth)
        {
            if (depth > MaxDepth || !seen.Add(s.Id)) return;
            foreach (var line in s.Lines)
            {
                all.Add(line);
                if (line.Type == CostSheetLineType.Component
                    && line.ComponentSheetId is { } id && resolve(id) is { } component)
                    Walk(component, depth + 1);
            }
        }
        Walk(root, 1);
        return all;
    }

    /// <summary>Clon con los importes absolutos de la línea escalados (no muta el original).</summary>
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
        SortOrder = line.SortOrder,

        Quantity = line.Quantity is { } q ? q * scale : null,
        UnitOfMeasureId = line.UnitOfMeasureId,
        UnitPrice = line.UnitPrice,
        Workers = line.Workers,
        HourlyWage = line.HourlyWage,
        ExtraPayPerHour = line.ExtraPayPerHour,
        TimeNormHours = line.TimeNormHours is { } h ? h * scale : null,
        MonthlySalary = line.MonthlySalary,
        MonthlyHours = line.MonthlyHours,
        PackagePrice = line.PackagePrice,
        PackageContent = line.PackageContent,
        Source = line.Source,
        SourceId = line.SourceId,
        IsAdjusted = line.IsAdjusted,
        AllocationPercent = line.AllocationPercent,
    };
}
