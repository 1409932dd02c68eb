namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Access to write-off reasons, a catalog per organization.</summary>
public interface IWriteOffReasonRepository
{
  /// <summary>A write-off reason by id.</summary>
  Task<WriteOffReason> GetByIdAsync(Guid id, CancellationToken ct = default);

  /// <summary>The organization's reasons.</summary>
  Task<IReadOnlyList<WriteOffReason>> GetAllAsync(Guid organizationId, CancellationToken ct = default);

  /// <summary>All reasons including deleted ones.</summary>
  Task<IReadOnlyList<WriteOffReason>> GetAllIncludingDeletedAsync(Guid organizationId, CancellationToken ct = default);

  /// <summary>Insert or update a write-off reason.</summary>
  Task SaveAsync(WriteOffReason reason, CancellationToken ct = default);
}
