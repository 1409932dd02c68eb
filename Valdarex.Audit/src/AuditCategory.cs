namespace Valdarex.Audit;

/// <summary>
/// The kind of an audit entry. Stored as an integer in <c>audit_log_entries.Category</c> and
/// synced between nodes, so a value never changes meaning and no value is added: the audit
/// screen knows these three and shows any other as N/A.
/// </summary>
public enum AuditCategory
{
    /// <summary>Creating, editing or deleting business data.</summary>
    Data = 0,

    /// <summary>Sign-in, access and password recovery events.</summary>
    Security = 1,

    /// <summary>Licence events.</summary>
    Licensing = 2,
}
