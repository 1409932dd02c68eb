/*
 * Holds a page header's settings as dependency properties and offers helpers that turn them into
 * what the header shows. CountText builds the count's text from the count, a prefix and a suffix,
 * and picks the singular suffix only for the exact text "1". CountVisibility and VisibleWhenSet
 * work out visibility from the values they are passed. The helpers read only their arguments and
 * never the properties.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A page's title row: an optional back button (shown when <see cref="BackCommand"/> is set), the title,
/// a count beside it and a subtitle under it.
/// </summary>
public sealed partial class PageHeader : UserControl
{
    /// <summary>
    /// Loads the control's markup. The properties below keep their registered defaults until set.
    /// </summary>
    public PageHeader() => InitializeComponent();

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty));

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty));

    /// <summary>The count shown beside the title, already formatted by the page.</summary>
    public string Count
    {
        get => (string)GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public static readonly DependencyProperty CountProperty =
        DependencyProperty.Register(nameof(Count), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty));

    /// <summary>Shows the count even when it is empty or zero.</summary>
    public bool ShowCount
    {
        get => (bool)GetValue(ShowCountProperty);
        set => SetValue(ShowCountProperty, value);
    }

    /// <summary>
    /// Defaults to false, so with no count text CountVisibility asks for hidden.
    /// </summary>
    public static readonly DependencyProperty ShowCountProperty =
        DependencyProperty.Register(nameof(ShowCount), typeof(bool), typeof(PageHeader), new PropertyMetadata(false));

    public string CountPrefix
    {
        get => (string)GetValue(CountPrefixProperty);
        set => SetValue(CountPrefixProperty, value);
    }

    public static readonly DependencyProperty CountPrefixProperty =
        DependencyProperty.Register(nameof(CountPrefix), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty));

    public string CountSuffix
    {
        get => (string)GetValue(CountSuffixProperty);
        set => SetValue(CountSuffixProperty, value);
    }

    public static readonly DependencyProperty CountSuffixProperty =
        DependencyProperty.Register(nameof(CountSuffix), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty));

    /// <summary>The suffix used when the count is exactly "1"; <see cref="CountSuffix"/> when unset.</summary>
    public string CountSuffixSingular
    {
        get => (string)GetValue(CountSuffixSingularProperty);
        set => SetValue(CountSuffixSingularProperty, value);
    }

    /// <summary>
    /// The empty default means CountText falls back to CountSuffix, even for a count of "1".
    /// </summary>
    public static readonly DependencyProperty CountSuffixSingularProperty =
        DependencyProperty.Register(nameof(CountSuffixSingular), typeof(string), typeof(PageHeader), new PropertyMetadata(string.Empty));

    public ICommand? BackCommand
    {
        get => (ICommand?)GetValue(BackCommandProperty);
        set => SetValue(BackCommandProperty, value);
    }

    /// <summary>
    /// Defaults to null; VisibleWhenSet gets this command to decide whether the back button shows.
    /// </summary>
    public static readonly DependencyProperty BackCommandProperty =
        DependencyProperty.Register(nameof(BackCommand), typeof(ICommand), typeof(PageHeader), new PropertyMetadata(null));

    /// <summary>
    /// Takes the command as an argument and passes it unchanged to
    /// VisibilityHelpers.NullToVisibility.
    /// </summary>
    public Visibility VisibleWhenSet(ICommand? command) => VisibilityHelpers.NullToVisibility(command);

    public string CountText(string count, string prefix, string suffix, string suffixSingular)
    {
        // This is plain string equality, so only the exact text "1" selects the singular. "01", "
        // 1" or "1.0" keep the plural suffix.
        var unit = count == "1" && !string.IsNullOrEmpty(suffixSingular) ? suffixSingular : suffix;
        // Drops null or empty parts before joining, so no doubled or stray spaces appear. Example:
        // prefix "", count "1", suffix "items", singular "item" gives "1 item". Count "3" gives "3
        // items". Count "" gives "items".
        return string.Join(" ", new[] { prefix, count, unit }.Where(part => !string.IsNullOrEmpty(part)));
    }

    /// <summary>
    /// Any non-empty count text, "0" included, asks for visible on its own. ShowCount changes the
    /// outcome only when the count text is empty.
    /// </summary>
    public Visibility CountVisibility(string count, bool showCount) =>
        VisibilityHelpers.BoolToVisibility(showCount || !string.IsNullOrEmpty(count));
}
