using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;

namespace Valdarex.Recipes;

/// <summary>
/// Carga eficiente del conjunto cerrado de componentes de una hoja, en <b>una consulta por
/// nivel de profundidad</b> (batched; sin N+1): primer nivel = hojas referenciadas por
/// la hoja y su antecesora; cada nivel siguiente, los componentes de lo
/// obtenido. Acotado por el propio modelo (profundidad ≤ <see cref="CostSheetComposition.MaxDepth"/>
/// y validación anti-ciclo al referenciar). El resolver resultante trabaja sincrónico.
/// </summary>
public static class CostSheetLoader
{
    /// <summary>Tope de niveles de profundidad (cinturón de seguridad ante datos corruptos).</summary>
    private const int MaxLevels = 80; // margen amplio sobre la cota real (antecesoras + componentes)

    /// <summary>
    /// Carga por niveles (una consulta batched por nivel) el conjunto <b>cerrado</b> de la hoja
    /// en edición: componentes y sus antecesoras <b>transitivamente</b> — también
    /// <see cref="CostSheet.PreviousVersionId"/>, para que el resolver alcance de inmediato un
    /// relevo de identidad al cambiar un padre a una nueva versión de su base. La propia
    /// <paramref name="sheet"/> no se incluye (la añade <see cref="ResolverOf"/>). Anti-ciclo
    /// estructural: lo ya recorrido nunca vuelve a encolarse para aportar componentes.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, CostSheet>> LoadComponentsAsync(
        ICostSheetRepository repository, CostSheet sheet, CancellationToken ct = default)
    {
        var loaded = new Dictionary<Guid, CostSheet>();
        var expanded = new HashSet<Guid>();
        // Id -> ¿se itera para aportar componentes? (false: solo se necesita su previa).
        var pending = new Dictionary<Guid, bool>();
        foreach (var id in CostSheetComposition.ComponentIdsOf(sheet)) pending[id] = true;
        if (sheet.PreviousVersionId is { } seedPrevious && pending.Count > 0)
            pending.TryAdd(seedPrevious, false);

        var level = 0;
        while (level < MaxLevels && pending.Count > 0)
        {
            var fetched = await repository.GetComponentsAsync(pending.Keys.ToList(), ct);
            var next = new Dictionary<Guid, bool>();
            foreach (var component in fetched)
            {
                loaded[component.Id] = component;

                if (component.PreviousVersionId is { } previousId && !loaded.ContainsKey(previousId))
                    next.TryAdd(previousId, false); // la previa solo necesita su propia previa

                if (pending[component.Id] && expanded.Add(component.Id)) // los próximos niveles salen de sus componentes
                    foreach (var id in CostSheetComposition.ComponentIdsOf(component)
                                                           .Where(id => !expanded.Contains(id)))
                        next[id] = true;
            }
            pending = next;
            level++;
        }
        return loaded;
    }

    /// <summary>Resolver sincrónico sobre una carga por niveles (incluye la propia hoja activa).</summary>
    public static Func<Guid, CostSheet?> ResolverOf(CostSheet sheet,
        IReadOnlyDictionary<Guid, CostSheet> components) =>
        id => id == sheet.Id ? sheet : components.GetValueOrDefault(id);
}
