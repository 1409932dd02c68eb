/*
 * A list handed out as it was built: the reports return their rows through it, so a caller reads
 * the items and their count and cannot change them.
 */
using System.Collections.ObjectModel;

namespace Valdarex.Ui.Core.Views.Reports;

public sealed class AddOnlyList<T>(IList<T> items) : ReadOnlyCollection<T>(items);

/// <summary>The rows a report hands back, read-only as <see cref="AddOnlyList{T}"/>.</summary>
public sealed class ReportCollection<T>(IList<T> items) : ReadOnlyCollection<T>(items);

/// <summary>The rows handed to a print builder, read-only as <see cref="AddOnlyList{T}"/>.</summary>
public sealed class LightModel<T>(IList<T> items) : ReadOnlyCollection<T>(items);
