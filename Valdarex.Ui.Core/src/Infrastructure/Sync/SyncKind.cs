/*
 * Names the five kinds a synced item can be classed under.
 */
namespace Valdarex.Ui.Core.Infrastructure.Sync;

public enum SyncKind
{
    Event,
    RowEvent,
    AppendOnly,
    InsideAggregate,
    Local
}
