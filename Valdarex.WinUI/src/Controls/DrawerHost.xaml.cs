using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Windows.System;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// DrawerHost — renders a detail route as a drill-in stack of drawer panes next to the
/// main workspace. Responsive: when the window can't afford the docked pane, the drawer
/// floats over the workspace; otherwise it sits beside it.
/// </summary>
public sealed partial class DrawerHost : UserControl
{
    private readonly Dictionary<string, double> _remembered = new();
    private double? _preferredWidth;

    public DrawerHost()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
        // Thin edge: drag handler + adjacent keyboard fallback on the separator.
        ResizeGrip.DragStarted += BeginResize;
        ResizeGrip.Dragged += ResizeBy;
        ResizeGrip.DragCompleted += EndResize;
        ResizeGrip.ResetRequested += ResetWidth;
        ResizeGrip.Nudged += NudgeWidth;
    }

    public static readonly DependencyProperty ActiveKeyProperty =
        DependencyProperty.Register(nameof(ActiveKey), typeof(string), typeof(DrawerHost),
            new PropertyMetadata(string.Empty, OnActiveKeyChanged));

    /// <summary>
    /// The detail route's identity — the element whose preference is adjusted.
    /// Changing it is how one shared drawer host switches which entry is in view.
    /// </summary>
    public string ActiveKey { get => (string)GetValue(ActiveKeyProperty); set => SetValue(ActiveKeyProperty, value); }

    private static void OnActiveKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((DrawerHost)d).LoadPreferenceForActiveKey();

    private void LoadPreferenceForActiveKey()
    {
        _preferredWidth = string.IsNullOrEmpty(ActiveKey) || !_remembered.TryGetValue(ActiveKey, out var width)
            ? null
            : width;
        ApplyLayout();
    }

    /// <summary>
    /// Raised when this element's preference changes (resize, reset), so the caller
    /// persists it per element rather than under one shared size.
    /// </summary>
    public event Action<string, double?>? WidthPreferenceChanged;

    /// <summary>The saved widths, keyed by element identity; (re)applies the active one.</summary>
    public void SetRemembered(IReadOnlyDictionary<string, double> widths)
    {
        _remembered.Clear();
        foreach (var (key, width) in widths)
            _remembered[key] = width;
        LoadPreferenceForActiveKey();
    }

    internal double CurrentWidth => Panel.Width;
    internal double DefaultWidth => EffectiveWidth(IsOpen, IsWide);
    internal DrawerResizeGrip Grip => ResizeGrip;

    private double _dragStartWidth;

    private void BeginResize() => _dragStartWidth = Panel.Width;

    private void ResizeBy(double pointerDeltaX)
    {
        // Cap at the available width when it has been measured.
        double cap = AvailableWidth > 0 ? AvailableWidth : double.MaxValue;
        SetPreferred(Responsive.DrawerLayout.Dragged(_dragStartWidth, pointerDeltaX, DefaultWidth, cap));
    }

    // Keyboard nudges step the width.
    private void NudgeWidth(int direction)
    {
        double cap = AvailableWidth > 0 ? AvailableWidth : double.MaxValue;
        SetPreferred(Responsive.DrawerLayout.Clamp(Panel.Width + (direction * 32), DefaultWidth, cap));
        EndResize();
    }

    private void SetPreferred(double width)
    {
        _preferredWidth = width;
        ApplyLayout();
    }

    private void EndResize()
    {
        if (_preferredWidth is not double width || string.IsNullOrEmpty(ActiveKey))
            return;
        // Dropping back to the default leaves no old preference behind.
        if (Math.Abs(width - DefaultWidth) < 0.5)
        {
            ResetWidth();
            return;
        }
        _remembered[ActiveKey] = width;
        WidthPreferenceChanged?.Invoke(ActiveKey, width);
    }

    private void ResetWidth()
    {
        _preferredWidth = null;
        if (!string.IsNullOrEmpty(ActiveKey))
        {
            _remembered.Remove(ActiveKey);
            WidthPreferenceChanged?.Invoke(ActiveKey, null);
        }
        ApplyLayout();
    }

    public static readonly DependencyProperty StackProperty =
        DependencyProperty.Register(nameof(Stack), typeof(IEnumerable), typeof(DrawerHost), new PropertyMetadata(null));
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DrawerHost), new PropertyMetadata(false, OnLayoutInputChanged));
    public static readonly DependencyProperty IsWideProperty =
        DependencyProperty.Register(nameof(IsWide), typeof(bool), typeof(DrawerHost), new PropertyMetadata(false, OnLayoutInputChanged));
    public static readonly DependencyProperty AvailableWidthProperty =
        DependencyProperty.Register(nameof(AvailableWidth), typeof(double), typeof(DrawerHost), new PropertyMetadata(0d, OnLayoutInputChanged));

    public IEnumerable Stack { get => (IEnumerable)GetValue(StackProperty); set => SetValue(StackProperty, value); }
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public bool IsWide { get => (bool)GetValue(IsWideProperty); set => SetValue(IsWideProperty, value); }
    public double AvailableWidth { get => (double)GetValue(AvailableWidthProperty); set => SetValue(AvailableWidthProperty, value); }
    public bool IsOverlay { get; private set; }

    /// <summary>
    /// True only while the pane is actually floating over the workspace — open as an overlay.
    /// Side-docked or closed drawers are not floating.
    /// </summary>
    public bool IsFloating { get; private set; }

    /// <summary>Raised when <see cref="IsFloating"/> changes, so the host can react
    /// (e.g. close on window deactivation while floating).</summary>
    public event EventHandler? FloatingChanged;

    private static void OnLayoutInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((DrawerHost)d).ApplyLayout();

    private void ApplyLayout()
    {
        if (Panel is null)
            return;

        var width = EffectiveWidth(IsOpen, IsWide);
        // A remembered width replaces the default while open, capped to the available width.
        if (IsOpen && _preferredWidth is double preferred)
            width = Responsive.DrawerLayout.Clamp(preferred, width, AvailableWidth > 0 ? AvailableWidth : preferred);
        var overlay = IsOverlay;
        var panelWidth = width;

        if (IsOpen && AvailableWidth > 0)
        {
            // The drawer keeps the workspace's structural minimum — if the window
            // can't afford it beside the docked pane, the pane floats instead.
            var (isOverlay, paneWidth) = Responsive.DrawerLayout.For(AvailableWidth, width, IsOverlay);
            overlay = isOverlay;
            panelWidth = paneWidth;
        }
        else if (!IsOpen)
            panelWidth = 0;
        else
            overlay = false; // caller-driven mode with no measured width — keep docked

        Panel.Width = panelWidth;
        IsOverlay = overlay;

        var floating = IsOpen && overlay;
        if (floating != IsFloating)
        {
            IsFloating = floating;
            FloatingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public static readonly DependencyProperty ActiveTitleProperty =
        DependencyProperty.Register(nameof(ActiveTitle), typeof(string), typeof(DrawerHost), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty CloseCommandProperty =
        DependencyProperty.Register(nameof(CloseCommand), typeof(ICommand), typeof(DrawerHost), new PropertyMetadata(null));

    public string ActiveTitle { get => (string)GetValue(ActiveTitleProperty); set => SetValue(ActiveTitleProperty, value); }
    public ICommand? CloseCommand { get => (ICommand?)GetValue(CloseCommandProperty); set => SetValue(CloseCommandProperty, value); }

    // The view decides its own scroll: views that own their scroll turn the drawer's
    // scroll off; all others scroll inside the drawer's frame.
    public static readonly DependencyProperty OwnsScrollProperty =
        DependencyProperty.RegisterAttached("OwnsScroll", typeof(bool), typeof(DrawerHost), new PropertyMetadata(false));

    public static bool GetOwnsScroll(DependencyObject element) => (bool)element.GetValue(OwnsScrollProperty);

    /// <summary>Marks a view as scrolling itself, so the drawer's pane scroll is disabled for it.</summary>
    public static void SetOwnsScroll(DependencyObject element, bool value) => element.SetValue(OwnsScrollProperty, value);

    public static ScrollBarVisibility ScrollBarVisibilityFor(object? view)
        => view is DependencyObject dependencyObject && GetOwnsScroll(dependencyObject)
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Auto;

    public double EffectiveWidth(bool isOpen, bool isWide)
    {
        if (!isOpen)
            return 0;

        var resourceKey = isWide ? "DrawerWidthWide" : "DrawerWidthStandard";
        return (double)Application.Current.Resources[resourceKey];
    }

    public Visibility ToVisibility(bool isOpen) => isOpen ? Visibility.Visible : Visibility.Collapsed;

    // Escape runs the close command; Handled keeps ancestors from acting on the same press.
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Escape || CloseCommand is not { } command || !command.CanExecute(null))
            return;
        command.Execute(null);
        e.Handled = true;
    }
}
