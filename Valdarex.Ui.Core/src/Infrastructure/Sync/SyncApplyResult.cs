/*
 * Possible results of a sync apply step: applied, superseded, or already known.
 */
namespace Valdarex.Ui.Core.Infrastructure.Sync;

public enum SyncApplyResult
{
    Applied,
    Superseded,
    AlreadyKnown
}
