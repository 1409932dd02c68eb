/*
 * Exposes a paragraph's single text string as its only text part.
 */
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>A wrapping paragraph of plain text (a label/value line, a lot pair, a receipt footer).</summary>
public sealed record PrintParagraph(string Text) : PrintBlock
{
    public override IEnumerable<string> TextParts => [Text];
}
