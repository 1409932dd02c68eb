/*
 * Lists the active signing users as a read-only list; the call can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface ISigningUsers
{
    Task<IReadOnlyList<SigningUser>> GetActiveAsync(CancellationToken ct = default);
}
