using System;
using Valdarex.POS.Abstractions;

namespace Valdarex.Ui.Core.Infrastructure.Services;

/// <summary>
/// Keeps the device's register in memory only, for tests and headless tools.
/// </summary>
public sealed class InMemoryDeviceRegisterStore : IDeviceRegisterStore
{
    public Guid? RegisterId { get; private set; }
    public void Save(Guid? registerId) => RegisterId = registerId;
}
