using System;
using System.Globalization;
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Valdarex.WinUI.Controls;

/// <summary>The browsable product tile for the POS catalog grid.</summary>
/// <remarks>
/// <para>
/// Touch-first: the whole tile is the tap affordance, with a hover and pressed
/// overlay as its visual state.
/// </para>
/// <para>
/// The activation is reachable from pointer, keyboard (focusable tile, Enter or
/// Space) and touch. The tile takes its AutomationProperties.Name from the product
/// name because the whole control is one focusable element.
/// </para>
/// </remarks>
public sealed partial class ProductCard : UserControl
{
    private static readonly SolidColorBrush TransparentBrush = new(Microsoft.UI.Colors.Transparent);

    public static readonly DependencyProperty ProductNameProperty =
        DependencyProperty.Register(
            nameof(ProductName),
            typeof(string),
            typeof(ProductCard),
            new PropertyMetadata(string.Empty, OnProductNameChanged));

    public static readonly DependencyProperty PhotoProperty =
        DependencyProperty.Register(
            nameof(Photo),
            typeof(object),
            typeof(ProductCard),
            new PropertyMetadata(null));

    public static readonly DependencyProperty CategoryNameProperty =
        DependencyProperty.Register(
            nameof(CategoryName),
            typeof(string),
            typeof(ProductCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty PriceProperty =
        DependencyProperty.Register(
            nameof(Price),
            typeof(decimal),
            typeof(ProductCard),
            new PropertyMetadata(0m));

    public static readonly DependencyProperty CurrencyCodeProperty =
        DependencyProperty.Register(
            nameof(CurrencyCode),
            typeof(string),
            typeof(ProductCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ReferenceNoteProperty =
        DependencyProperty.Register(
            nameof(ReferenceNote),
            typeof(string),
            typeof(ProductCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsOutOfStockProperty =
        DependencyProperty.Register(
            nameof(IsOutOfStock),
            typeof(bool),
            typeof(ProductCard),
            new PropertyMetadata(false));

    /// <summary>
    /// Whether the grid allows this product to be sold. A product can be visible
    /// but not sellable; the tile then fades, disables its add-to-cart button and
    /// ignores taps.
    /// </summary>
    public static readonly DependencyProperty CanSellProperty =
        DependencyProperty.Register(
            nameof(CanSell),
            typeof(bool),
            typeof(ProductCard),
            new PropertyMetadata(true, OnTapAffordanceChanged));

    /// <summary>
    /// Whether the product is pinned for quick access; drives the pin border,
    /// the read-only pin badge and the pin toggle's styling.
    /// </summary>
    public static readonly DependencyProperty IsPinnedProperty =
        DependencyProperty.Register(
            nameof(IsPinned),
            typeof(bool),
            typeof(ProductCard),
            new PropertyMetadata(false));

    /// <summary>Whether the price strip is shown.</summary>
    public static readonly DependencyProperty PriceVisibleProperty =
        DependencyProperty.Register(
            nameof(PriceVisible),
            typeof(bool),
            typeof(ProductCard),
            new PropertyMetadata(true));

    /// <summary>Text of the primary action button; an empty label hides the button.</summary>
    public static readonly DependencyProperty BringLabelProperty =
        DependencyProperty.Register(
            nameof(BringLabel),
            typeof(string),
            typeof(ProductCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty BringCommandProperty =
        DependencyProperty.Register(
            nameof(BringCommand),
            typeof(ICommand),
            typeof(ProductCard),
            new PropertyMetadata(null));

    public static readonly DependencyProperty AlternateCommandProperty =
        DependencyProperty.Register(
            nameof(AlternateCommand),
            typeof(ICommand),
            typeof(ProductCard),
            new PropertyMetadata(null));

    public ProductCard()
    {
        InitializeComponent();
        Tapped += OnCardTapped;
        RightTapped += OnCardRightTapped;
        KeyDown += OnCardKeyDown;
        AddHandler(PointerPressedEvent, new PointerEventHandler(OnCardPointerPressed), true);
        AddHandler(PointerMovedEvent, new PointerEventHandler(OnCardPointerMoved), true);
        AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => { _pressing = false; UpdateTapVisual(); }), true);
        AddHandler(PointerEnteredEvent, new PointerEventHandler((_, _) => { _hovering = true; UpdateTapVisual(); }), true);
        AddHandler(PointerExitedEvent, new PointerEventHandler((_, _) => { _hovering = false; _pressing = false; UpdateTapVisual(); }), true);
        AddHandler(PointerCanceledEvent, new PointerEventHandler((_, _) => { _pressing = false; UpdateTapVisual(); }), true);
        AddHandler(PointerCaptureLostEvent, new PointerEventHandler((_, _) => { _pressing = false; UpdateTapVisual(); }), true);
        RefreshTapAffordance();
    }

    // ------------------------------------------------------------------
    // Whole-tile tap: activation + visual state.
    //
    // A tap, or Enter/Space while the tile itself has focus, runs
    // AddToCartCommand; a right-tap runs AlternateCommand. Input that starts
    // inside an element marked drag-excluded (an explicit action zone) is
    // left to that element, and a pointer that moved past the drag threshold
    // between press and release is a drag, never a tap. A restricted product
    // (!CanSell) or a tile in reorder mode is inert: no activation, no tab
    // stop, no pressed visual.
    // ------------------------------------------------------------------
    private const double DragThreshold = 4;

    private Windows.Foundation.Point _pressPoint;
    private bool _pressMoved;
    private bool _hovering;
    private bool _pressing;

    /// <summary>An inert/restricted tile: no tap activation, no pressed visual.</summary>
    private bool IsTapActive => CanSell && !IsArranging;

    private void OnCardPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        NotePress(e.GetCurrentPoint(this).Position);
        _pressing = true;
        UpdateTapVisual();
    }

    private void OnCardPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        NoteMove(e.GetCurrentPoint(this).Position);
    }

    // Intent tracking sits on top of the same pointer events that reach the
    // tile's Tapped event. A pointer that moves beyond a small threshold between
    // press and release is a drag, not a tap.
    internal void NotePress(Windows.Foundation.Point point)
    {
        _pressPoint = point;
        _pressMoved = false;
    }

    internal void NoteMove(Windows.Foundation.Point point)
    {
        if (System.Math.Abs(point.X - _pressPoint.X) >= DragThreshold ||
            System.Math.Abs(point.Y - _pressPoint.Y) >= DragThreshold)
        {
            _pressMoved = true;
        }
    }

    private void OnCardTapped(object sender, TappedRoutedEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source
            && TryActivateFromTap(source))
        {
            // Handle so the same tap is not routed to any page- or app-level
            // Tapped handler; exactly one activation per tap.
            e.Handled = true;
        }
    }

    private void OnCardRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source && TryActivateAlternate(source))
        {
            e.Handled = true;
        }
    }

    internal bool TryActivateAlternate(DependencyObject source)
    {
        // A right-tap over an explicit action zone is not the card's alternate
        // action.
        for (DependencyObject? current = source; current != null && current != this; current = VisualTreeHelper.GetParent(current))
        {
            if (PointerReorderBehavior.GetIsDragExcluded(current))
            {
                return false;
            }
        }

        if (!IsTapActive)
        {
            return false;
        }

        var command = AlternateCommand;
        var parameter = CommandParameter;
        if (command is null || !command.CanExecute(parameter))
        {
            return false;
        }

        command.Execute(parameter);
        return true;
    }

    private void OnCardKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // A focused inner control already receives its own activation; respond
        // only when the tile itself has keyboard focus.
        if (!ReferenceEquals(e.OriginalSource, this))
        {
            return;
        }

        if (e.Key is VirtualKey.Enter or VirtualKey.Space && TryActivate())
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Activates the add-to-cart command from a tap. The source must not sit in
    /// an explicit action zone and the current press must not have been a drag.
    /// </summary>
    internal bool TryActivateFromTap(DependencyObject source)
    {
        if (_pressMoved)
        {
            return false;
        }

        for (var current = source; current != null && current != this; current = VisualTreeHelper.GetParent(current))
        {
            if (PointerReorderBehavior.GetIsDragExcluded(current))
            {
                return false;
            }
        }

        return TryActivate();
    }

    /// <summary>
    /// Activates the add-to-cart command when the product can be sold and the
    /// tile is not in reorder mode.
    /// </summary>
    internal bool TryActivate()
    {
        if (!IsTapActive)
        {
            return false;
        }

        var command = AddToCartCommand;
        var parameter = CommandParameter;
        if (command is null || !command.CanExecute(parameter))
        {
            return false;
        }

        command.Execute(parameter);
        return true;
    }

    private static void OnTapAffordanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((ProductCard)d).RefreshTapAffordance();

    private void RefreshTapAffordance()
    {
        var active = IsTapActive;
        IsTabStop = active;
        UseSystemFocusVisuals = true;
        // An inert tile gets no hand cursor and no tab stop.
        ProtectedCursor = active ? Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.Hand) : null;
        UpdateTapVisual();
    }

    private void UpdateTapVisual()
    {
        if (TapOverlay is null)
        {
            return;
        }

        TapOverlay.Opacity = !IsTapActive
            ? 0
            : _pressing ? 0.16 : _hovering ? 0.08 : 0;
    }

    private static void OnProductNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        AutomationProperties.SetName((ProductCard)d, e.NewValue as string ?? string.Empty);
    }

    public string ProductName
    {
        get => (string)GetValue(ProductNameProperty);
        set => SetValue(ProductNameProperty, value);
    }

    public object? Photo
    {
        get => GetValue(PhotoProperty);
        set => SetValue(PhotoProperty, value);
    }

    public string CategoryName
    {
        get => (string)GetValue(CategoryNameProperty);
        set => SetValue(CategoryNameProperty, value);
    }

    public decimal Price
    {
        get => (decimal)GetValue(PriceProperty);
        set => SetValue(PriceProperty, value);
    }

    public string CurrencyCode
    {
        get => (string)GetValue(CurrencyCodeProperty);
        set => SetValue(CurrencyCodeProperty, value);
    }

    public string ReferenceNote
    {
        get => (string)GetValue(ReferenceNoteProperty);
        set => SetValue(ReferenceNoteProperty, value);
    }

    public Visibility HasNoReferenceNote(string note) =>
        string.IsNullOrEmpty(note) ? Visibility.Visible : Visibility.Collapsed;

    public Visibility HasReferenceNote(string note) =>
        string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;

    public bool IsOutOfStock
    {
        get => (bool)GetValue(IsOutOfStockProperty);
        set => SetValue(IsOutOfStockProperty, value);
    }

    public bool CanSell
    {
        get => (bool)GetValue(CanSellProperty);
        set => SetValue(CanSellProperty, value);
    }

    public bool IsPinned
    {
        get => (bool)GetValue(IsPinnedProperty);
        set => SetValue(IsPinnedProperty, value);
    }

    public bool PriceVisible
    {
        get => (bool)GetValue(PriceVisibleProperty);
        set => SetValue(PriceVisibleProperty, value);
    }

    public string BringLabel
    {
        get => (string)GetValue(BringLabelProperty);
        set => SetValue(BringLabelProperty, value);
    }

    public ICommand? BringCommand
    {
        get => (ICommand?)GetValue(BringCommandProperty);
        set => SetValue(BringCommandProperty, value);
    }

    public ICommand? AlternateCommand
    {
        get => (ICommand?)GetValue(AlternateCommandProperty);
        set => SetValue(AlternateCommandProperty, value);
    }

    public Visibility HasLabel(string label) =>
        string.IsNullOrEmpty(label) ? Visibility.Collapsed : Visibility.Visible;

    public ICommand? AddToCartCommand
    {
        get => (ICommand?)GetValue(AddToCartCommandProperty);
        set => SetValue(AddToCartCommandProperty, value);
    }

    public static readonly DependencyProperty AddToCartCommandProperty =
        DependencyProperty.Register(
            nameof(AddToCartCommand),
            typeof(ICommand),
            typeof(ProductCard),
            new PropertyMetadata(null));

    /// <summary>
    /// Optional parameter passed to the host commands this control executes:
    /// the tap and alternate activations and the primary, add-to-cart,
    /// adjust-price and pin-toggle buttons. The host decides what it means.
    /// </summary>
    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(
            nameof(CommandParameter),
            typeof(object),
            typeof(ProductCard),
            new PropertyMetadata(null));

    public ICommand? TogglePinCommand
    {
        get => (ICommand?)GetValue(TogglePinCommandProperty);
        set => SetValue(TogglePinCommandProperty, value);
    }

    public static readonly DependencyProperty TogglePinCommandProperty =
        DependencyProperty.Register(
            nameof(TogglePinCommand),
            typeof(ICommand),
            typeof(ProductCard),
            new PropertyMetadata(null));

    public ICommand? AdjustPriceCommand
    {
        get => (ICommand?)GetValue(AdjustPriceCommandProperty);
        set => SetValue(AdjustPriceCommandProperty, value);
    }

    public static readonly DependencyProperty AdjustPriceCommandProperty =
        DependencyProperty.Register(
            nameof(AdjustPriceCommand),
            typeof(ICommand),
            typeof(ProductCard),
            new PropertyMetadata(null));

    /// <summary>
    /// Whether this control is currently in reorder mode. While <c>true</c>, the
    /// whole-tile tap (<see cref="TryActivate"/>) and the alternate action are
    /// suppressed, and the reorder badge, pin toggle, adjust-price button and
    /// overflow menu are shown instead.
    /// </summary>
    public bool IsArranging
    {
        get => (bool)GetValue(IsArrangingProperty);
        set => SetValue(IsArrangingProperty, value);
    }

    public static readonly DependencyProperty IsArrangingProperty =
        DependencyProperty.Register(
            nameof(IsArranging),
            typeof(bool),
            typeof(ProductCard),
            new PropertyMetadata(false, OnTapAffordanceChanged));

    public ICommand? MoveToTopCommand
    {
        get => (ICommand?)GetValue(MoveToTopCommandProperty);
        set => SetValue(MoveToTopCommandProperty, value);
    }

    public static readonly DependencyProperty MoveToTopCommandProperty =
        DependencyProperty.Register(
            nameof(MoveToTopCommand),
            typeof(ICommand),
            typeof(ProductCard),
            new PropertyMetadata(null));

    public ICommand? MoveToEndCommand
    {
        get => (ICommand?)GetValue(MoveToEndCommandProperty);
        set => SetValue(MoveToEndCommandProperty, value);
    }

    public static readonly DependencyProperty MoveToEndCommandProperty =
        DependencyProperty.Register(
            nameof(MoveToEndCommand),
            typeof(ICommand),
            typeof(ProductCard),
            new PropertyMetadata(null));

    /// <summary>
    /// The context handed to the tile's row-overflow menu, which is shown while
    /// the tile is in reorder mode.
    /// </summary>
    public RowOverflowContext? MenuContext
    {
        get => (RowOverflowContext?)GetValue(MenuContextProperty);
        set => SetValue(MenuContextProperty, value);
    }

    public static readonly DependencyProperty MenuContextProperty =
        DependencyProperty.Register(
            nameof(MenuContext),
            typeof(RowOverflowContext),
            typeof(ProductCard),
            new PropertyMetadata(null));

    public string Initials(string productName)
    {
        var trimmed = productName.Trim();
        if (trimmed.Length == 0)
        {
            return "?";
        }

        var parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return trimmed.Substring(0, 1).ToUpperInvariant();
        }

        return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
    }

    public Visibility NoPhotoVisibility(object? photo) =>
        photo is null ? Visibility.Visible : Visibility.Collapsed;

    public string FormatPrice(decimal price) => price.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// The tile surface behind the photo: one of six palette brushes
    /// (TilePalette1..TilePalette6), picked by the category name so products of
    /// one category share a tint.
    /// </summary>
    public Brush CategoryTint(string categoryName)
    {
        var index = string.IsNullOrEmpty(categoryName)
            ? 0
            : Math.Abs(categoryName.GetHashCode(StringComparison.Ordinal)) % 6;
        return (Brush)Microsoft.UI.Xaml.Application.Current.Resources[$"TilePalette{index + 1}"];
    }

    /// <summary>
    /// A row that cannot be sold stays browsable (findable, read in place) but
    /// faded, so it reads differently from a sellable tile.
    /// </summary>
    public double DimIfCannotSell(bool canSell) => canSell ? 1.0 : 0.55;

    public Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The adjust-price button shows only in reorder mode and only when the host
    /// wired an adjust-price command.
    /// </summary>
    public Visibility AdjustPriceVisibility(bool isArranging, ICommand? command) =>
        !isArranging || command is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Pin affordance styling driven by <see cref="IsPinned"/> via x:Bind.
    /// </summary>
    public Brush PinBorderBrush(bool isPinned) =>
        isPinned
            ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBrush"]
            : TransparentBrush;

    public Visibility ReadOnlyPinVisibility(bool isPinned, bool isArranging) =>
        isPinned && !isArranging ? Visibility.Visible : Visibility.Collapsed;

    public Brush PinToggleBackground(bool isPinned) =>
        (Brush)Microsoft.UI.Xaml.Application.Current.Resources[isPinned ? "PrimaryBrush" : "SurfaceBrush"];

    public Brush PinGlyphBrush(bool isPinned) =>
        (Brush)Microsoft.UI.Xaml.Application.Current.Resources[isPinned ? "TextOnPrimaryBrush" : "TextPrimaryBrush"];

    /// <summary>
    /// The bottom strip's corners: the bottom pair of the RadiusCard resource,
    /// with square top corners.
    /// </summary>
    public CornerRadius BottomCorners()
    {
        var full = (CornerRadius)Microsoft.UI.Xaml.Application.Current.Resources["RadiusCard"];
        return new CornerRadius(0, 0, full.BottomRight, full.BottomLeft);
    }
}
