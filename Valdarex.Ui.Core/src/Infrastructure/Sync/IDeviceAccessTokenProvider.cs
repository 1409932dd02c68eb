/*
 * Hands out the device's access token for server calls. It also keeps the reasons the token may be
 * withheld: a blocking ServerError, an offline state, or a recorded protocol mismatch. Invalidate,
 * Block and the mismatch methods change that state.
 */
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Infrastructure.Auth;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>Supplies the device's access token for server calls, and remembers why it cannot.</summary>
public interface IDeviceAccessTokenProvider
{
    Task<string> GetAccessTokenAsync(CancellationToken ct = default);

    ServerError? BlockedReason { get; }

    bool Offline { get; }

    void Invalidate();

    void Block(ServerError reason);

    ProtocolMismatchInfo ProtocolMismatch { get; }

    void NoteProtocolMismatch(string required);

    void ClearProtocolMismatch();
}
