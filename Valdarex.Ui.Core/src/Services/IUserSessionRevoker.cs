/*
 * Revokes sessions for a set of user ids, or, through RevokeOthers, given a single id.
 */
using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Services;

public interface IUserSessionRevoker
{
    void Revoke(IEnumerable<Guid> userIds);

    void RevokeOthers(Guid userId);
}
