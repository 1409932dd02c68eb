/*
 * Immutable record of a destination label with an identifier that may be null.
 */
using System;

namespace Valdarex.Ui.Core.Views.Purchases
{
    public sealed record DestinationOption(Guid? Id, string Label);
}
