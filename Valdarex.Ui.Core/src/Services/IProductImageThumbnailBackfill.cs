/*
 * Runs a cancellable thumbnail backfill for one organization.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface IProductImageThumbnailBackfill
{
    Task RunAsync(Guid organizationId, CancellationToken ct = default);
}
