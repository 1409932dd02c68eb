namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Thrown at save time when a tenant-owned entity would be written under a session that
/// doesn't own it (or when a new row would be stamped with someone else's key).
/// </summary>
public sealed class CrossTenantWriteException : InvalidOperationException
{
    public CrossTenantWriteException(string message) : base(message) { }
}
