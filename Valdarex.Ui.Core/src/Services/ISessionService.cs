/*
 * The signed-in session. SetSession records the user, organization, device, name, email,
 * permissions and both tokens in one call. ClearSession ends the session, and Can checks a single
 * permission key.
 */
using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Services;

public interface ISessionService
{
    bool IsAuthenticated { get; }

    Guid UserId { get; }

    Guid OrganizationId { get; }

    Guid DeviceId { get; }

    string UserName { get; }

    string UserEmail { get; }

    IReadOnlyList<string> PermissionKeys { get; }

    void SetSession(Guid userId, Guid organizationId, Guid deviceId, string name, string email, IReadOnlyList<string> permissions, string accessToken, string refreshToken);

    void ClearSession();

    bool Can(string permissionKey);
}
