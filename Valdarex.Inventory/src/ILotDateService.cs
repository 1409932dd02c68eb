namespace Valdarex.Inventory;

using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Outcome of validating an explicit lot date pair.</summary>
public enum LotDateCheck
{
  /// <summary>Dates are mutually consistent and within sane bounds.</summary>
  Ok,
  /// <summary>Manufacture date comes after the expiry date.</summary>
  ManufacturedAfterExpiry,
  /// <summary>Manufacture date is in the future.</summary>
  ManufacturedInFuture,
  /// <summary>Entry date is in the future.</summary>
  EnteredInFuture,
  /// <summary>Entry date is earlier than the manufacture date.</summary>
  EnteredBeforeManufacture,
}

/// <summary>
/// Assigns optional production/expiry dates to lots.
/// </summary>
public interface ILotDateService
{
  /// <summary>
  /// Persists a date assignment for a lot.
  /// </summary>
  /// <returns><c>true</c> if at least one date was set.</returns>
  Task<bool> SetDatesAsync(Guid lotId, DateOnly? manufacturedOn, DateOnly? expiresOn, DateOnly today, bool setEnteredOn = false, DateOnly? enteredOn = null, CancellationToken ct = default);

  /// <summary>
  /// Applies the same production/expiry dates to the lots of the product
  /// that currently lack them, optionally skipping one lot.
  /// </summary>
  /// <returns>The number of lots updated.</returns>
  Task<int> FillMissingDatesForProductAsync(Guid organizationId, Guid productId, Guid? exceptLotId, DateOnly? manufacturedOn, DateOnly? expiresOn, DateOnly today, CancellationToken ct = default);
}
