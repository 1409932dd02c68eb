/*
 * Exposes the current device's id, which may be null.
 */
namespace Valdarex.POS;

public interface IDeviceContext
{
    Guid? DeviceId { get; }
}
