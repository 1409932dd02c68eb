using Microsoft.UI.Xaml.Data;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Converts an avatar color index (0-based) into the matching tile-palette brush so
/// callers can bind profile avatars directly without touching the brush themselves.
/// </summary>
public sealed class LoginAvatarBrushConverter : IValueConverter
{
    private const int PaletteSize = 6;

    public object Convert(object value, System.Type targetType, object parameter, string language)
    {
        int index = value is int i ? ((i % PaletteSize) + PaletteSize) % PaletteSize : 0;
        return Microsoft.UI.Xaml.Application.Current.Resources[$"TilePalette{index + 1}"];
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, string language)
        => throw new System.NotSupportedException();
}
