using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// Indice en memoria <b>por linaje</b> (Root = <see cref="CostSheetComposition.LineageRoot"/>)
/// de las publicadas de un ambito, construido de una carga del conjunto: conteo "usada por N
/// hojas" (B1), marca de base desactualizada (B2) y marca "completo sin imprimir" (B3), sin
/// consultas adicionales. Las versiones antiguas no cuentan como uso valido: el uso se agrupa
/// al raiz y solo las vigentes cuentan como hoja usuaria.
/// </summary>
public sealed class CostSheetLinkIndex
{
    private readonly Dictionary<Guid, CostSheet> _byId;
    private readonly Dictionary<Guid, Guid> _rootOf = [];
    private readonly Dictionary<Guid, CostSheet> _currentByRoot = [];
    // Raiz de componente -> set de Ids de hojas padre (dedup por Id: un padre que usa dos
    // versiones del mismo linaje no se cuenta dos veces). Solo hojas vigentes como padre.
    private readonly Dictionary<Guid, HashSet<Guid>> _usersByRoot = [];

    public CostSheetLinkIndex(IEnumerable<CostSheet> published)
    {
        _byId = published.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        CostSheet? Resolve(Guid id) => _byId.GetValueOrDefault(id);

        foreach (var s in _byId.Values)
            _rootOf[s.Id] = CostSheetComposition.LineageRoot(s, Resolve);

        // Vigente de cada linaje = la hoja IsCurrent del mismo linaje (invariante confiable).
        foreach (var s in _byId.Values.Where(s => s.IsCurrent))
            _currentByRoot[_rootOf[s.Id]] = s;

        // Solo las hojas vigentes cuentan como usuarias de un componente.
        foreach (var parent in _byId.Values.Where(s => s.IsCurrent))
        foreach (var componentId in CostSheetComposition.ComponentIdsOf(parent))
        {
            if (!_rootOf.TryGetValue(componentId, out var root)) continue;
            if (!_usersByRoot.TryGetValue(root, out var users))
                _usersByRoot[root] = users = [];
            users.Add(parent.Id);
        }
    }

    /// <summary>
    /// Cuantas hojas publicadas usan esta (acotado a las publicadas del ambito cargadas),
    /// agrupado por el <b>linaje</b>: las versiones antiguas no cuentan como uso.
    /// Se excluye a si misma.
    /// </summary>
    public int BaseOfCount(CostSheet sheet)
    {
        if (!_rootOf.TryGetValue(sheet.Id, out var root)
            || !_usersByRoot.TryGetValue(root, out var users))
            return 0;
        return users.Count(id => id != sheet.Id);
    }

    /// <summary>
    /// ¿La hoja referencia alguna versión de base que ya no es la vigente de su linaje
    /// (la <see cref="CostSheet.IsCurrent"/> tiene número de versión mayor)? El linaje se
    /// resuelve por <c>PreviousVersionId</c> — nunca por fecha ni por folio.
    /// </summary>
    public bool HasOutdatedBase(CostSheet sheet)
    {
        foreach (var componentId in CostSheetComposition.ComponentIdsOf(sheet))
        {
            if (!_byId.TryGetValue(componentId, out var referenced)
                || !_currentByRoot.TryGetValue(_rootOf[referenced.Id], out var current))
                continue;
            if (current.Id != referenced.Id && current.VersionNumber > referenced.VersionNumber)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reporte "completo sin imprimir" = publicada vigente Y (LastPrintedAt null o
    /// LastPrintedAt &lt; PublishedAt).
    /// </summary>
    public static bool IsPendingPrint(CostSheet sheet) =>
        sheet.Status == CostSheetStatus.Published && sheet.IsCurrent
        && (sheet.LastPrintedAt is null
            || sheet.PublishedAt is { } pub && pub > sheet.LastPrintedAt);
}
