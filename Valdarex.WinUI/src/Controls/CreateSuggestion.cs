namespace Valdarex.WinUI.Controls;

/// <summary>
/// "Create new 'text'" sentinel appended to a <see cref="FormCombo"/>'s suggestion list
/// when the typed value doesn't match any existing entry. Carries the trimmed input text
/// the user can click to instantly create a new row on the fly. Held separately from
/// the plain <see cref="string"/> suggestions so the template selector can route it to
/// a dedicated create-style row.
/// </summary>
public sealed class CreateSuggestion
{
    public CreateSuggestion(string text) => Text = text;

    public string Text { get; }

    public override string ToString() => Text;
}
