/*
 * Draws a plus sign entirely in code, with no markup. The content is a single Path whose stroke is
 * bound to the control's Foreground and whose geometry Draw rebuilds from IconSize. Changing
 * IconSize redraws and resizes the control. Changing StrokeWeight only updates the path's
 * thickness.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A plus sign drawn as two stroked lines, <see cref="IconSize"/> wide and high, in the
/// control's <see cref="Control.Foreground"/>.
/// </summary>
public sealed partial class PlusIcon : UserControl
{
    /// <summary>
    /// Each change to IconSize, from its default of 16, rebuilds the geometry and resets Width and
    /// Height.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register(
        nameof(IconSize), typeof(double), typeof(PlusIcon),
        new PropertyMetadata(16d, (d, _) => ((PlusIcon)d).Draw()));

    /// <summary>
    /// The change callback writes the new weight straight onto the path without redrawing. It does
    /// not run for the default of 2; the constructor copies that default.
    /// </summary>
    public static readonly DependencyProperty StrokeWeightProperty = DependencyProperty.Register(
        nameof(StrokeWeight), typeof(double), typeof(PlusIcon),
        new PropertyMetadata(2d, (d, e) => ((PlusIcon)d)._path.StrokeThickness = (double)e.NewValue));

    private readonly Path _path = new()
    {
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
    };

    public PlusIcon()
    {
        // Copies the default weight, because the change callback never fires for a property that
        // is never set.
        _path.StrokeThickness = StrokeWeight;
        // The binding's source is the control itself, so the stroke follows later changes to
        // Foreground.
        _path.SetBinding(Shape.StrokeProperty, new Binding { Source = this, Path = new PropertyPath(nameof(Foreground)) });
        Content = _path;
        Draw();
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public double StrokeWeight
    {
        get => (double)GetValue(StrokeWeightProperty);
        set => SetValue(StrokeWeightProperty, value);
    }

    /// <summary>
    /// For a size of 16, half is 8. The vertical stroke runs from (8,0) to (8,16) and the
    /// horizontal one from (0,8) to (16,8). The control's Width and Height are set to 16 to match.
    /// </summary>
    private void Draw()
    {
        var size = IconSize;
        var half = size / 2;
        var figures = new PathGeometry();
        figures.Figures.Add(Line(new Windows.Foundation.Point(half, 0), new Windows.Foundation.Point(half, size)));
        figures.Figures.Add(Line(new Windows.Foundation.Point(0, half), new Windows.Foundation.Point(size, half)));
        _path.Data = figures;
        Width = size;
        Height = size;
    }

    private static PathFigure Line(Windows.Foundation.Point from, Windows.Foundation.Point to)
    {
        // Each stroke is its own open figure, so the two lines are never joined into a closed
        // shape.
        var figure = new PathFigure { StartPoint = from, IsClosed = false };
        figure.Segments.Add(new LineSegment { Point = to });
        return figure;
    }
}
