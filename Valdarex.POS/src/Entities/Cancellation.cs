/*
 * Records one cancellation of a sale: the sale, the user and the reason, with an id and a time set
 * when the record is created.
 */
using System.Text.Json.Serialization;
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

/// <summary>
/// The cancellation record: the sale, who annulled it and why.
///
/// The sale exists from when it is assumed, because the stock and the prices already travel
/// through it, but the money does not come in until it is <b>delivered</b>: a cancelled one
/// is left out of all the reports (Valdarex BR 2.8.41). What it already has is what it is sold:
/// offers, discounts, rebates and extra charges are not revived.
/// </summary>
public class Cancellation
{
    /// <summary>
    /// Each instance gets a new Guid unless one is given at initialisation.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SaleId { get; init; }
    public Guid UserId { get; init; }
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// This defaults to the UTC time the object was constructed, not the time it was saved.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// This starts as null! and holds no object until something assigns it. Only SaleId is set by
    /// the data itself. It is kept out of the sync payload: the sale travels in its own event.
    /// </summary>
    [JsonIgnore]
    public Sale Sale { get; init; } = null!;
}
