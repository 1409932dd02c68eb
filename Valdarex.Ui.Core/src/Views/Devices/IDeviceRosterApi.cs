/*
 * Device roster calls. GetAsync wraps the roster in a ServerResult, while RevokeAsync returns a
 * bare ServerError, where None means the revocation succeeded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Infrastructure.Auth;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Devices;

/// <summary>
/// What this organization has registered, and revoking a device.
/// </summary>
public interface IDeviceRosterApi
{
    Task<ServerResult<DeviceRosterDto>> GetAsync(CancellationToken ct = default);
    Task<ServerError> RevokeAsync(Guid deviceId, CancellationToken ct = default);
}
