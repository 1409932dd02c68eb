using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Picks the right <see cref="DataTemplate"/> for a suggestion item inside a
/// <see cref="FormCombo"/>: plain <see cref="string"/> suggestions get the
/// <see cref="ItemTemplate"/>; the <see cref="CreateSuggestion"/> sentinel gets the
/// <see cref="CreateTemplate"/>.
/// </summary>
    public sealed partial class FormComboSuggestionTemplateSelector : DataTemplateSelector
{
    public DataTemplate? ItemTemplate { get; set; }
    public DataTemplate? CreateTemplate { get; set; }

    protected override DataTemplate? SelectTemplateCore(object item) =>
        item is CreateSuggestion ? CreateTemplate : ItemTemplate;

    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container) =>
        SelectTemplateCore(item);
}
