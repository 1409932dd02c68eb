using Valdarex.Ui.Core.Services;
using Valdarex.Auth.Abstractions;
using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

public class SessionCurrentUser : ICurrentUser
{
    private readonly ISessionService _session;

    public SessionCurrentUser(ISessionService session)
    {
        _session = session;
    }

    public Guid Id => _session.UserId;
    public Guid OrganizationId => _session.OrganizationId;
    public Guid DeviceId => _session.DeviceId;
    public string Name => _session.UserName;
    public string Email => _session.UserEmail;
    public bool IsAuthenticated => _session.IsAuthenticated;
    public bool Can(string permissionKey) => _session.Can(permissionKey);

    public IReadOnlyList<string> GetPermissionKeys() => _session.PermissionKeys;
}
