/*
 * Immutable record pairing a list of place choices with the purchase destination's name.
 */
using Valdarex.Ui.Core.Views.Locations;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Views.Purchases
{
    public sealed record DestinationChoices(
        IReadOnlyList<ChoiceOption> Places,
        string PurchaseDestinationName);
}
