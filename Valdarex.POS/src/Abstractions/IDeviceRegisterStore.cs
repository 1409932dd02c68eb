/*
 * Holds one optional register Id for this device, and Save takes either an Id or null.
 */
using System;

namespace Valdarex.POS.Abstractions;

public interface IDeviceRegisterStore
{
    Guid? RegisterId { get; }

    void Save(Guid? registerId);
}
