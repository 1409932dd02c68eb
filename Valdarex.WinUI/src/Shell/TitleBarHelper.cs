/*
 * Draws the window's content under the title bar and keeps the caption band working: the free
 * part of the band drags the window, the controls a window places in it stay clickable. The band
 * is the strip as tall as the system title bar and as wide as the window less the caption buttons.
 * On every layout pass the interactive controls are measured in physical pixels and
 * CaptionRegions.Compute cuts them out of the band; the pieces left become the caption regions,
 * the controls the passthrough regions. MetricsChanged reports a change of the band's height or of
 * the room the caption buttons take, so a window can size its strip and its margins.
 */
using Valdarex.Ui.Core.Shell;
using Valdarex.WinUI.Services;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using Windows.UI;

namespace Valdarex.WinUI.Shell;

public sealed class TitleBarHelper
{
    /// <summary>The primary colour behind the caption buttons of a window whose band is painted with it.</summary>
    public static readonly Color PrimaryBackdrop = Color.FromArgb(0xFF, 0x5B, 0x3F, 0xD9);

    /// <summary>The middle of the sign-in screen's gradient, which is what the caption buttons sit on.</summary>
    public static readonly Color AuthGradientMiddle = Color.FromArgb(0xFF, 0x3E, 0x2A, 0x9E);

    private readonly Window _window;
    private readonly FrameworkElement _root;
    private readonly Func<IEnumerable<FrameworkElement>>? _interactiveElements;
    private readonly Color? _titleBackdrop;

    private TitleBarHelper(
        Window window,
        FrameworkElement root,
        Func<IEnumerable<FrameworkElement>>? interactiveElements,
        Color? titleBackdrop)
    {
        _window = window;
        _root = root;
        _interactiveElements = interactiveElements;
        _titleBackdrop = titleBackdrop;
    }

    /// <summary>Height of the caption band in device-independent pixels.</summary>
    public double HeightDip { get; private set; }

    /// <summary>Width the caption buttons take at the right edge, in device-independent pixels.</summary>
    public double RightInsetDip { get; private set; }

    /// <summary>The caption band, in physical pixels of the client area.</summary>
    public PixelRect Strip { get; private set; } = new(0, 0, 0, 0);

    /// <summary>The parts of the band that drag the window.</summary>
    public IReadOnlyList<PixelRect> CaptionRects { get; private set; } = [];

    /// <summary>The parts of the band that belong to a control and stay clickable.</summary>
    public IReadOnlyList<PixelRect> PassthroughRects { get; private set; } = [];

    /// <summary>Raised when <see cref="HeightDip"/> or <see cref="RightInsetDip"/> changes.</summary>
    public event EventHandler? MetricsChanged;

    /// <summary>
    /// Extends <paramref name="window"/>'s content into its title bar and keeps the band's regions
    /// current from then on. <paramref name="interactiveElements"/> names the controls placed in the
    /// band, asked again on each pass; <paramref name="titleBackdrop"/> is the colour the window
    /// paints behind the caption buttons (null: the band shows through them).
    /// </summary>
    public static TitleBarHelper Attach(
        Window window,
        FrameworkElement root,
        WinUiThemeService theme,
        Func<IEnumerable<FrameworkElement>>? interactiveElements = null,
        Color? titleBackdrop = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(theme);

        var helper = new TitleBarHelper(window, root, interactiveElements, titleBackdrop);
        window.ExtendsContentIntoTitleBar = true;
        window.AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        helper.ApplyButtonColors();

        root.LayoutUpdated += (_, _) => helper.Recompute();
        theme.ThemeApplied += (_, _) => helper.ApplyButtonColors();
        return helper;
    }

    /// <summary>Measures the band and its controls again and hands the regions to the window.</summary>
    public void Recompute()
    {
        var xamlRoot = _root.XamlRoot;
        if (xamlRoot is null)
        {
            return;
        }

        var titleBar = _window.AppWindow.TitleBar;
        var scale = xamlRoot.RasterizationScale;
        var clientWidth = _window.AppWindow.ClientSize.Width;

        var heightDip = titleBar.Height / scale;
        var rightInsetDip = titleBar.RightInset / scale;
        var strip = new PixelRect(0, 0, Math.Max(0, clientWidth - titleBar.RightInset), titleBar.Height);

        var passthrough = new List<PixelRect>();
        foreach (var element in _interactiveElements?.Invoke() ?? [])
        {
            if (element.Visibility != Visibility.Visible || element.ActualWidth <= 0 || element.XamlRoot is null)
            {
                continue;
            }

            var origin = element.TransformToVisual(_root).TransformPoint(new Windows.Foundation.Point(0, 0));
            var rect = new PixelRect(
                (int)Math.Round(origin.X * scale),
                (int)Math.Round(origin.Y * scale),
                (int)Math.Round(element.ActualWidth * scale),
                (int)Math.Round(element.ActualHeight * scale)).Clip(strip);
            if (!rect.IsEmpty)
            {
                passthrough.Add(rect);
            }
        }

        var caption = CaptionRegions.Compute(strip, passthrough);
        if (strip != Strip || !caption.SequenceEqual(CaptionRects) || !passthrough.SequenceEqual(PassthroughRects))
        {
            Strip = strip;
            CaptionRects = caption;
            PassthroughRects = passthrough;

            var source = InputNonClientPointerSource.GetForWindowId(_window.AppWindow.Id);
            source.SetRegionRects(NonClientRegionKind.Caption, [.. caption.Select(ToRect)]);
            source.SetRegionRects(NonClientRegionKind.Passthrough, [.. passthrough.Select(ToRect)]);
        }

        if (heightDip != HeightDip || rightInsetDip != RightInsetDip)
        {
            HeightDip = heightDip;
            RightInsetDip = rightInsetDip;
            MetricsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // Without a backdrop the caption buttons show the window's own band through a clear
    // background; on a painted band they take its colour and white glyphs, so they blend in.
    private void ApplyButtonColors()
    {
        var titleBar = _window.AppWindow.TitleBar;
        var background = _titleBackdrop ?? Colors.Transparent;
        titleBar.ButtonBackgroundColor = background;
        titleBar.ButtonInactiveBackgroundColor = background;
        if (_titleBackdrop is null)
        {
            return;
        }

        titleBar.ButtonForegroundColor = Colors.White;
        titleBar.ButtonHoverForegroundColor = Colors.White;
        titleBar.ButtonPressedForegroundColor = Colors.White;
        titleBar.ButtonInactiveForegroundColor = Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF);
        titleBar.ButtonHoverBackgroundColor = Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF);
        titleBar.ButtonPressedBackgroundColor = Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF);
    }

    private static RectInt32 ToRect(PixelRect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);
}
