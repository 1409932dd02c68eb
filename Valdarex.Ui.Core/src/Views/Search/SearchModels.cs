/*
 * Defines the immutable records that carry one global search query's output: single matches tagged
 * by kind, per-kind groups with more and view-all flags, the caller's permission and location
 * context, and the whole answer that nests groups and their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Valdarex.Ui.Core.Views.Search;

/// <summary>
/// Destinos de busqueda.
/// </summary>
public enum SearchGroupKind
{
    Product,
    Table,
    Customer,
    Supplier,
    Sale,
    CashMovement,

    // Names the search service and palette group under; same values as above, no new kind.
    Tickets = Sale,
    Products = Product,
    Customers = Customer,
    Screens = Table,
}

/// <summary>
/// Una coincidencia. Id es el Guid de la entidad.
/// </summary>
public sealed record SearchResult(
    SearchGroupKind Kind,
    Guid Id,
    string Title,
    string Subtitle,
    string Trailing = "",
    Type? Screen = null,
    bool ExactMatch = false);

/// <summary>
/// Los resultados de un mismo destino.
/// </summary>
public sealed record SearchGroup(
    SearchGroupKind Kind,
    string Title,
    IReadOnlyList<SearchResult> Results,
    bool HasMore,
    bool CanViewAll);

/// <summary>
/// SectionAllowed decide si un destino aparece en el resultado segun el permiso del usuario.
/// </summary>
public sealed record SearchContext(
    Func<string, bool>? SectionAllowed,
    Guid? LocationId = null);

/// <summary>
/// Resultado completo de una consulta: el texto, los grupos y los aciertos aplanados (Flat).
/// </summary>
public sealed record GlobalSearchResult(
    string Text,
    IReadOnlyList<SearchGroup> Groups)
{
    /// <summary>
    /// True only when there are no groups; a group holding zero results still makes this false.
    /// </summary>
    public bool IsEmpty => Groups.Count == 0;

    /// <summary>
    /// Lazily yields results in group order, then result order, rebuilt on each enumeration.
    /// </summary>
    public IEnumerable<SearchResult> Flat => Groups.SelectMany(g => g.Results);
}
