/*
 * Reports a barcode's encoded value as its one text part, though the barcode prints as an image.
 */
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>A 1D barcode (SKU/EAN) rendered as an image.</summary>
public sealed record PrintBarcode(string Value) : PrintBlock
{
    public override IEnumerable<string> TextParts => [Value];
}
