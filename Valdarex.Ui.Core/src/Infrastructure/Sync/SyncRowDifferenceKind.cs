/*
 * How a row can differ: present only here, present only on the server, or differing in content.
 */
namespace Valdarex.Ui.Core.Infrastructure.Sync;

public enum SyncRowDifferenceKind
{
    OnlyHere,
    OnlyServer,
    Content
}
