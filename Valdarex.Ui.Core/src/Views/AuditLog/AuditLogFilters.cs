using Valdarex.Audit;

namespace Valdarex.Ui.Core.Views.AuditLog;

/// <summary>
/// One entry in the screen's category dropdown. <see cref="Value"/> null means
/// "All categories" (no filter applied).
/// </summary>
public record AuditCategoryOption(AuditCategory? Value, string Label);

/// <summary>
/// One entry in the screen's user dropdown. <see cref="Id"/> null means
/// "All users" / unknown filter entry.
/// </summary>
public record UserOption(Guid? Id, string Label);
