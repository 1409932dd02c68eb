/*
 * Declares the bindable properties a folding card's XAML reads (title, summary line, toggle name,
 * expanded flag and body) and two helpers that work out the folded view from the expanded flag.
 * Because Body is the ContentProperty, child XAML placed inside the element is stored in Body. The
 * card starts expanded. The helpers take their inputs as arguments and read no state, so the
 * caller decides when to evaluate them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A card with a title and a toggle that folds its <see cref="Body"/>; while folded the <see cref="Summary"/> line stands in for it.
/// </summary>
[ContentProperty(Name = nameof(Body))]
public sealed partial class CollapsibleCard : UserControl
{
    public CollapsibleCard() => InitializeComponent();

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(CollapsibleCard), new PropertyMetadata(string.Empty));

    public string Summary
    {
        get => (string)GetValue(SummaryProperty);
        set => SetValue(SummaryProperty, value);
    }

    public static readonly DependencyProperty SummaryProperty =
        DependencyProperty.Register(nameof(Summary), typeof(string), typeof(CollapsibleCard), new PropertyMetadata(string.Empty));

    /// <summary>The toggle's tooltip and accessible name.</summary>
    public string ToggleName
    {
        get => (string)GetValue(ToggleNameProperty);
        set => SetValue(ToggleNameProperty, value);
    }

    public static readonly DependencyProperty ToggleNameProperty =
        DependencyProperty.Register(nameof(ToggleName), typeof(string), typeof(CollapsibleCard), new PropertyMetadata(string.Empty));

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    /// <summary>
    /// Defaults to true, so a card that never sets IsExpanded opens unfolded and its summary stays
    /// hidden.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(CollapsibleCard), new PropertyMetadata(true));

    /// <summary>The card's content (the XAML content of the element).</summary>
    public object? Body
    {
        get => (object?)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public static readonly DependencyProperty BodyProperty =
        DependencyProperty.Register(nameof(Body), typeof(object), typeof(CollapsibleCard), new PropertyMetadata(null));

    /// <summary>
    /// Exposes the XAML-named border to tests without making it public.
    /// </summary>
    internal Border CardBorderForTest => CardBorder;

    internal TextBlock SummaryForTest => SummaryText;

    /// <summary>
    /// The summary shows only when both conditions hold: (summary "3 items", isExpanded false)
    /// gives visible, while (summary "3 items", isExpanded true) or (summary "" or null, isExpanded
    /// false) gives hidden.
    /// </summary>
    public Visibility SummaryVisibility(string summary, bool isExpanded) =>
        VisibilityHelpers.BoolToVisibility(!isExpanded && !string.IsNullOrEmpty(summary));

    /// <summary>
    /// Returns one of two icon glyphs, chosen by the expanded flag alone.
    /// </summary>
    public string ChevronGlyph(bool isExpanded) => isExpanded ? "\uE70E" : "\uE70D";
}
