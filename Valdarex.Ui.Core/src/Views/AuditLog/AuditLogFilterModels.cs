using Valdarex.Audit;

namespace Valdarex.Ui.Core.Views.AuditLog;

/// <summary>
/// One choice in the category filter dropdown. A null <see cref="Value"/> means "no category filter"
/// (every category). The label is the display text.
/// </summary>
public record AuditCategoryOption(AuditCategory? Value, string Label);

/// <summary>
/// One choice in the user filter dropdown. A null <see cref="Id"/> means "no user filter" (every user).
/// </summary>
public record UserOption(Guid? Id, string Label);
