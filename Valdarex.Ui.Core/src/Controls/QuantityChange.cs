namespace Valdarex.Ui.Core.Controls;

/// <summary>
/// A field-quantity commit carrying the edited row rather than an index, so the handler resolves
/// the item against the grid's current, filtered source instead of the live ItemsSource.
/// </summary>
public record QuantityChange(object Target, decimal Quantity);
