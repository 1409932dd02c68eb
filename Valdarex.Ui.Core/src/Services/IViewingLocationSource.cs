/*
 * Reads the viewing places and saves the chosen location id, which may be null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface IViewingLocationSource
{
    Task<ViewingPlaces> ReadAsync(CancellationToken ct = default);

    Task SaveAsync(Guid? locationId, CancellationToken ct = default);
}
