/*
 * Holds one page number and whether it is the current page, and picks its background and
 * foreground brushes once, when it is built.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Flat row-template binding for one integer page number.
/// </summary>
public sealed class PagerEntry
{
    /// <summary>
    /// One static instance is shared as the background of every non-current entry.
    /// </summary>
    private static readonly SolidColorBrush TransparentBrush =
        new(Microsoft.UI.Colors.Transparent);

    public PagerEntry(int number, bool isCurrent)
    {
        Number = number;
        IsCurrent = isCurrent;
        // Brushes are read from application resources here, so these keys must be defined before
        // any entry is created. Later resource changes do not reach existing entries, because the
        // properties are get-only.
        Background = isCurrent
            ? (Brush)Application.Current.Resources["PrimaryBrush"]
            : TransparentBrush;
        Foreground = isCurrent
            ? (Brush)Application.Current.Resources["TextOnPrimaryBrush"]
            : (Brush)Application.Current.Resources["TextSecondaryBrush"];
    }

    public int Number { get; }

    public bool IsCurrent { get; }

    public Brush Background { get; }

    public Brush Foreground { get; }
}
