/*
 * Builds lookup tables once per list of published sheets, so link questions are answered without
 * walking lineages again on each call. The constructor resolves each sheet's lineage root against
 * the list itself, then records the current sheet per root and, for each current sheet, which
 * lineages it links to; BaseOfCount and HasOutdatedBase read only these tables.
 */
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// Índice de vínculos calculado UNA vez sobre una lista de hojas —las visibles a quien pregunta—.
/// Evita que el detalle y la copia repitan la vuelta del contador de bases y el ciclo de
/// desactualizadas, que era un costo proporcional a todas las bases multiplicado por sí mismo.
/// </summary>
public sealed class CostSheetLinkIndex
{
    private readonly Dictionary<Guid, CostSheet> _byId;
    /// <summary>
    /// Roots are resolved against the given sheets only, so a chain passing through a sheet absent
    /// from the list stops at that sheet's id.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _rootOf = [];
    /// <summary>
    /// If two current sheets share a root, the one enumerated last is kept.
    /// </summary>
    private readonly Dictionary<Guid, CostSheet> _currentByRoot = [];
    private readonly Dictionary<Guid, HashSet<Guid>> _usersByRoot = [];

    /// <param name="published">Hojas QUE YA SALIERON de la imprenta.</param>
    /// <remarks>
    /// Los borradores se dejan fuera a propósito: una hoja sin versión no desactualiza a nadie
    /// (una versión nueva se crea desde una publicada) y sólo alargaría el ciclo de linaje.
    /// </remarks>
    public CostSheetLinkIndex(IEnumerable<CostSheet> published)
    {
        _byId = published.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        CostSheet? Resolve(Guid id) => _byId.GetValueOrDefault(id);

        foreach (var sheet in _byId.Values)
            _rootOf[sheet.Id] = CostSheetComposition.LineageRoot(sheet, Resolve);

        foreach (var sheet in _byId.Values.Where(s => s.IsCurrent))
            _currentByRoot[_rootOf[sheet.Id]] = sheet;

        // Users are indexed by the component's lineage, not its version, so a sheet linking an old
        // version still counts; component ids outside the list are skipped, and the set counts a
        // sheet once even if it links twice.
        foreach (var sheet in _byId.Values.Where(s => s.IsCurrent))
            foreach (var componentId in CostSheetComposition.ComponentIdsOf(sheet))
                if (_rootOf.TryGetValue(componentId, out var root))
                    (_usersByRoot.TryGetValue(root, out var set) ? set
                        : _usersByRoot[root] = []).Add(sheet.Id);
    }

    /// <summary>En cuántas bases está encocada esta hoja, salvo ella misma. Un número, no la lista.</summary>
    public int BaseOfCount(CostSheet sheet) =>
        _rootOf.TryGetValue(sheet.Id, out var root) && _usersByRoot.TryGetValue(root, out var set)
            ? set.Count(id => id != sheet.Id)
            : 0;

    /// <summary>¿Alguna integración suya tiene una versión más nueva de la cocada?</summary>
    public bool HasOutdatedBase(CostSheet sheet)
    {
        foreach (var componentId in CostSheetComposition.ComponentIdsOf(sheet))
        {
            if (!_byId.TryGetValue(componentId, out var component)) continue;
            if (!_currentByRoot.TryGetValue(_rootOf[component.Id], out var current)) continue;
            // For example, a link to version 2 while version 4 is current returns true.
            if (current.Id != component.Id && current.VersionNumber > component.VersionNumber)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Una hoja publicada y vigente está pendiente de imprimir si nunca se imprimió o si se
    /// publicó después de su última impresión.
    /// </summary>
    public static bool IsPendingPrint(CostSheet sheet) =>
        sheet.Status == CostSheetStatus.Published
        && sheet.IsCurrent
        && (sheet.LastPrintedAt is null
            || (sheet.PublishedAt is { } published && sheet.LastPrintedAt is { } printed && published > printed));
}
