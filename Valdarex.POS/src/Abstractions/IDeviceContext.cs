namespace Valdarex.POS.Abstractions;

public interface IDeviceContext
{
    Guid? DeviceId { get; }
}

/// <summary>The register this device is currently pinned to.</summary>
public interface IDeviceRegisterStore
{
    Guid? RegisterId { get; }

    void Save(Guid? registerId);
}
