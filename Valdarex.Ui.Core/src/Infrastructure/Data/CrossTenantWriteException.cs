/*
 * Signals a save that would write an entity outside the session's organization; existing
 * InvalidOperationException handlers also catch it.
 */
namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Thrown by <see cref="ValdarexDbContext.SaveChangesAsync"/> when a tracked entity being added/modified
/// does not belong to the current session's organization.
/// </summary>
public sealed class CrossTenantWriteException : InvalidOperationException
{
    public CrossTenantWriteException(string message) : base(message) { }
}
