using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Ends the sessions a register keeps for a user besides the one in use: the stored session that
/// this instance restores at start-up without asking for the password again. A password change,
/// a reset, a removed user or a changed role makes that stored session go.
/// </summary>
public sealed class StoredSessionRevoker : IUserSessionRevoker
{
    private readonly LocalTokenStore _tokens;

    public StoredSessionRevoker(LocalTokenStore tokens)
    {
        _tokens = tokens;
    }

    public void Revoke(IEnumerable<Guid> userIds)
    {
        if (_tokens.Load() is { HasUser: true } stored && userIds.Contains(stored.UserId))
        {
            _tokens.Clear();
        }
    }

    public void RevokeOthers(Guid userId) => Revoke([userId]);
}
