/*
 * Declares the one-shot hand-off of a chosen search item to the screen that opens next: search
 * calls Leave with a request naming its target, and the opened screen calls TakePending with its
 * own target to claim it.
 */
using System;

namespace Valdarex.Ui.Core.Views.Search;

/// <summary>
/// Que ventana se abre al elegir cada tipo.
/// </summary>
public enum SearchTarget
{
    Sale,
    Customer,
    Table,
    Supplier,
    Ticket,
    Printing,
    NewSegment,
    Movement,
    CashMovement,
    InvoicePreview,
    Invoice,
    Authorization,

    // Names the screens take their hand-off under; same values as above, no new target.
    Catalog = Table,
    StockLookup = Movement,
}

/// <summary>
/// Handoff de un solo tiro entre la busqueda global y la pantalla de destino: la ventana, al
/// abrirse, pregunta si le toca (TakePending).
/// </summary>
public interface ISearchHandoff
{
    void Leave(SearchRequest request);

    /// <summary>La ventana que abre <paramref name="target"/> consume su encargo: devuelve la
    /// peticion solo si va dirigida a ella (y la libera); null en otro caso.</summary>
    SearchRequest? TakePending(SearchTarget target);
}

/// <summary>
/// Id may be null when only the search text is passed.
/// </summary>
public sealed record SearchRequest(SearchTarget Target, Guid? Id, string Text);
