using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A person's initials in a circle, tinted from the tile palette by the name.
/// </summary>
public sealed partial class AvatarCircle : UserControl
{
    public AvatarCircle() => InitializeComponent();

    public string FullName
    {
        get => (string)GetValue(FullNameProperty);
        set => SetValue(FullNameProperty, value);
    }

    public static readonly DependencyProperty FullNameProperty =
        DependencyProperty.Register(nameof(FullName), typeof(string), typeof(AvatarCircle), new PropertyMetadata(string.Empty));

    /// <summary>The first letters of the first two words, upper case.</summary>
    public string Initials(string fullName) =>
        string.Concat((fullName ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(word => char.ToUpperInvariant(word[0])));

    public Brush CircleBrush(string fullName)
    {
        var index = string.IsNullOrEmpty(fullName)
            ? 0
            : Math.Abs(fullName.GetHashCode(StringComparison.Ordinal)) % 6;
        return (Brush)Application.Current.Resources[$"TilePalette{index + 1}"];
    }
}
