/*
 * An ObservableCollection filled from a sequence in one step: the items go in before anyone can
 * listen, so building it raises no notification per item.
 */
using System.Collections.ObjectModel;

namespace Valdarex.Ui.Core.Mvvm;

/// <summary>An <see cref="ObservableCollection{T}"/> built whole from a sequence.</summary>
public class BulkObservableCollection<T>(IEnumerable<T> items) : ObservableCollection<T>(items);
