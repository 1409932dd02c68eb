/*
 * Marks a forced page break, a block that carries no text parts at all.
 */
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>Forces the next block onto a new page (per-client / per-packer pages).</summary>
public sealed record PrintPageBreak : PrintBlock
{
    public override IEnumerable<string> TextParts => [];
}
