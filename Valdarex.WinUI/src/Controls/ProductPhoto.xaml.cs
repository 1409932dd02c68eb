/*
 * Fills PhotoLayer with the image only when Source is an ImageSource. A change to either
 * dependency property rebuilds the brush with the current stretch, and any other Source value,
 * such as null or a string, clears and collapses the layer.
 */
namespace Valdarex.WinUI.Controls;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

public sealed partial class ProductPhoto : UserControl
{
    /// <summary>
    /// Typed as object so any bound value is accepted; Refresh hides the photo for non-image
    /// values.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(object), typeof(ProductPhoto),
            new PropertyMetadata(null, static (d, _) => ((ProductPhoto)d).Refresh()));

    /// <summary>
    /// Defaults to UniformToFill, which fills the layer and may crop the image.
    /// </summary>
    public static readonly DependencyProperty PhotoStretchProperty =
        DependencyProperty.Register(nameof(PhotoStretch), typeof(Stretch), typeof(ProductPhoto),
            new PropertyMetadata(Stretch.UniformToFill, static (d, _) => ((ProductPhoto)d).Refresh()));

    public ProductPhoto()
    {
        InitializeComponent();
    }

    public object? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public Stretch PhotoStretch
    {
        get => (Stretch)GetValue(PhotoStretchProperty);
        set => SetValue(PhotoStretchProperty, value);
    }

    /// <summary>
    /// True only while the layer is visible and holds an image brush.
    /// </summary>
    public bool ShowsPhoto => PhotoLayer.Visibility == Visibility.Visible && PhotoLayer.Background is ImageBrush;

    private void Refresh()
    {
        if (Source is ImageSource image)
        {
            // A fresh brush is built on each refresh, so the new stretch takes effect.
            ImageBrush brush = new() { ImageSource = image };
            brush.Stretch = PhotoStretch;
            PhotoLayer.Background = brush;
            PhotoLayer.Visibility = Visibility.Visible;
        }
        else
        {
            PhotoLayer.Background = null;
            PhotoLayer.Visibility = Visibility.Collapsed;
        }
    }
}
