/*
 * A list handed out as it was built: the reports return their rows through it, so a caller reads
 * the items and their count and cannot change them.
 */
using System.Collections.ObjectModel;

namespace Valdarex.Ui.Core.Views.Reports;

public sealed class AddOnlyList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
