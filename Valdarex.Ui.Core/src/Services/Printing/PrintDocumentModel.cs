using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// A purely data print document: an ordered list of content
/// blocks, no pagination or layout.
/// </summary>
public sealed record PrintDocumentModel(
    IReadOnlyList<PrintBlock> Blocks,
    bool Landscape = false)
{
    public IEnumerable<string> AllText() => Blocks.SelectMany(b => b.TextParts);

    public IReadOnlyList<PrintTable> Tables() => [.. Blocks.OfType<PrintTable>()];

    public string? ValueOf(string label) => Blocks.OfType<PrintKeyValue>()
        .FirstOrDefault(kv => kv.Label == label)?.Value;
}

/// <summary>
/// One block of a <see cref="PrintDocumentModel"/>'s simple vertical
/// flow. The shared base carries the searchable text every
/// block contributes.
/// </summary>
public abstract record PrintBlock
{
    public abstract IEnumerable<string> TextParts { get; }
}

public sealed record PrintHeading(string Text) : PrintBlock
{
    public override IEnumerable<string> TextParts => new[] { Text };
}

public sealed record PrintSubheading(string Text) : PrintBlock
{
    public override IEnumerable<string> TextParts => new[] { Text };
}

public sealed record PrintKeyValue(string Label, string Value) : PrintBlock
{
    public override IEnumerable<string> TextParts => new[] { Label, Value };
}

public sealed record PrintParagraph(string Text) : PrintBlock
{
    public override IEnumerable<string> TextParts => new[] { Text };
}
