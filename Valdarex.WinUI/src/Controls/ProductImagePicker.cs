/*
 * Builds the picture preview and its three buttons in code, not in markup. The properties drive
 * those parts only through change callbacks. Each command property's callback assigns its command
 * straight to its button. The Image callback sets the preview and shows or hides both the preview
 * and the remove button. The capture flag and the capture reason both call UpdateCapture.
 * Callbacks do not fire for default values, so the constructor applies the initial state itself.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A product's picture with its three actions, in this order: choose a file, take a photo,
/// remove the picture. Taking a photo is disabled, with its reason as the tooltip, while
/// <see cref="IsCaptureEnabled"/> is false; remove shows only while there is a picture.
/// </summary>
public sealed partial class ProductImagePicker : UserControl
{
    /// <summary>
    /// Every Image change goes through ShowImage, which keeps the preview and the remove button in
    /// step with whether there is a picture.
    /// </summary>
    public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(
        nameof(Image), typeof(ImageSource), typeof(ProductImagePicker),
        new PropertyMetadata(null, (d, e) => ((ProductImagePicker)d).ShowImage((ImageSource?)e.NewValue)));

    /// <summary>
    /// The callback assigns the command directly, not by binding, so the button holds whatever
    /// command was set last.
    /// </summary>
    public static readonly DependencyProperty ChooseCommandProperty = DependencyProperty.Register(
        nameof(ChooseCommand), typeof(ICommand), typeof(ProductImagePicker),
        new PropertyMetadata(null, (d, e) => ((ProductImagePicker)d)._choose.Command = (ICommand?)e.NewValue));

    public static readonly DependencyProperty CaptureCommandProperty = DependencyProperty.Register(
        nameof(CaptureCommand), typeof(ICommand), typeof(ProductImagePicker),
        new PropertyMetadata(null, (d, e) => ((ProductImagePicker)d)._capture.Command = (ICommand?)e.NewValue));

    public static readonly DependencyProperty RemoveCommandProperty = DependencyProperty.Register(
        nameof(RemoveCommand), typeof(ICommand), typeof(ProductImagePicker),
        new PropertyMetadata(null, (d, e) => ((ProductImagePicker)d)._remove.Command = (ICommand?)e.NewValue));

    /// <summary>
    /// Defaults to true, so capture stays enabled with no tooltip until a caller sets this to
    /// false.
    /// </summary>
    public static readonly DependencyProperty IsCaptureEnabledProperty = DependencyProperty.Register(
        nameof(IsCaptureEnabled), typeof(bool), typeof(ProductImagePicker),
        new PropertyMetadata(true, (d, _) => ((ProductImagePicker)d).UpdateCapture()));

    /// <summary>
    /// This callback also calls UpdateCapture, so a changed reason reaches the tooltip while
    /// capture is disabled.
    /// </summary>
    public static readonly DependencyProperty CaptureDisabledReasonProperty = DependencyProperty.Register(
        nameof(CaptureDisabledReason), typeof(string), typeof(ProductImagePicker),
        new PropertyMetadata(string.Empty, (d, _) => ((ProductImagePicker)d).UpdateCapture()));

    /// <summary>
    /// The preview has a fixed height of 128. Uniform stretch keeps the picture's proportions
    /// inside that height.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Image _preview = new() { Height = 128, Stretch = Stretch.Uniform };
    private readonly Button _choose = new() { Content = "Elegir imagen" };
    private readonly Button _capture = new() { Content = "Tomar foto" };
    private readonly Button _remove = new() { Content = "Quitar" };

    /// <summary>
    /// The button fields are initialised before this body runs, so they can be placed into the
    /// panels here.
    /// </summary>
    public ProductImagePicker()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(_choose);
        actions.Children.Add(_capture);
        actions.Children.Add(_remove);
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(_preview);
        panel.Children.Add(actions);
        Content = panel;
        // Hides the preview and the remove button, and sets the capture button to match the
        // defaults. The callbacks never run for these default values.
        ShowImage(null);
        UpdateCapture();
    }

    public ImageSource? Image
    {
        get => (ImageSource?)GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }

    /// <summary>
    /// Read from Image on each access, so it is true exactly when Image is non-null.
    /// </summary>
    public bool HasImage => Image is not null;

    public ICommand? ChooseCommand
    {
        get => (ICommand?)GetValue(ChooseCommandProperty);
        set => SetValue(ChooseCommandProperty, value);
    }

    public ICommand? CaptureCommand
    {
        get => (ICommand?)GetValue(CaptureCommandProperty);
        set => SetValue(CaptureCommandProperty, value);
    }

    public ICommand? RemoveCommand
    {
        get => (ICommand?)GetValue(RemoveCommandProperty);
        set => SetValue(RemoveCommandProperty, value);
    }

    public bool IsCaptureEnabled
    {
        get => (bool)GetValue(IsCaptureEnabledProperty);
        set => SetValue(IsCaptureEnabledProperty, value);
    }

    public string CaptureDisabledReason
    {
        get => (string)GetValue(CaptureDisabledReasonProperty);
        set => SetValue(CaptureDisabledReasonProperty, value);
    }

    /// <summary>
    /// The preview and the remove button always get the same visibility: collapsed for null and
    /// visible otherwise.
    /// </summary>
    private void ShowImage(ImageSource? image)
    {
        _preview.Source = image;
        _preview.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
        _remove.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// While capture is enabled the tooltip is set to null, which clears any earlier reason. While
    /// it is disabled the tooltip is the current CaptureDisabledReason.
    /// </summary>
    private void UpdateCapture()
    {
        _capture.IsEnabled = IsCaptureEnabled;
        ToolTipService.SetToolTip(_capture, IsCaptureEnabled ? null : CaptureDisabledReason);
    }
}
