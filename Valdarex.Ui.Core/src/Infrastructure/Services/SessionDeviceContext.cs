using System;
using Valdarex.Ui.Core.Services;
using Valdarex.POS.Abstractions;

namespace Valdarex.Ui.Core.Infrastructure.Services;

/// <summary>
/// Exposes the session's device id as an IDeviceContext for the POS layer.
/// </summary>
public class SessionDeviceContext(ISessionService session) : IDeviceContext
{
    public Guid? DeviceId => session.DeviceId;
}
