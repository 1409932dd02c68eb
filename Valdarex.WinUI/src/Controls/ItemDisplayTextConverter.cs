using System.Reflection;
using Microsoft.UI.Xaml.Data;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The text an item shows in a list: the value at <see cref="Path"/> (a property, or a dotted
/// chain of properties) when one is set, otherwise the item's own text. The combo box uses the
/// same rule to match what the user types.
/// </summary>
public sealed class ItemDisplayTextConverter : IValueConverter
{
    /// <summary>The member path of the shown text; empty for the item itself.</summary>
    public string? Path { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language) =>
        TextOf(value, Path);

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }

    /// <summary>The text of <paramref name="item"/> at <paramref name="path"/>; empty for null.</summary>
    public static string TextOf(object? item, string? path)
    {
        if (item is null)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            return item.ToString() ?? string.Empty;
        }

        object? current = item;
        foreach (var name in path.Split('.'))
        {
            var property = current?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            current = property?.GetValue(current);
            if (current is null)
            {
                return string.Empty;
            }
        }

        return current?.ToString() ?? string.Empty;
    }
}
