using System.Collections;
using System.Collections.Specialized;
using System.Windows.Input;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The "Needs your attention" card on the Overview — every profile's
/// low/critical-stock lines under one heading, or a calm "nothing urgent" note
/// when the whole group is healthy.
/// </summary>
public sealed partial class LowStockCard : UserControl
{
    public LowStockCard()
    {
        InitializeComponent();
        Loaded += (_, _) => Observe(ItemsSource);
        Unloaded += (_, _) => Observe(null);
    }

    /// <summary>All of the group's low-stock lines (each its own profile's collection).</summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(LowStockCard),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

    /// <summary>The heading's text link and its navigation.</summary>
    public static readonly DependencyProperty LinkTextProperty =
        DependencyProperty.Register(nameof(LinkText), typeof(string), typeof(LowStockCard),
            new PropertyMetadata(string.Empty));

    public string LinkText { get => (string)GetValue(LinkTextProperty); set => SetValue(LinkTextProperty, value); }

    public static readonly DependencyProperty LinkCommandProperty =
        DependencyProperty.Register(nameof(LinkCommand), typeof(ICommand), typeof(LowStockCard),
            new PropertyMetadata(null));

    public ICommand? LinkCommand { get => (ICommand?)GetValue(LinkCommandProperty); set => SetValue(LinkCommandProperty, value); }

    public static readonly DependencyProperty LinkEnabledProperty =
        DependencyProperty.Register(nameof(LinkEnabled), typeof(bool), typeof(LowStockCard),
            new PropertyMetadata(true));

    public bool LinkEnabled { get => (bool)GetValue(LinkEnabledProperty); set => SetValue(LinkEnabledProperty, value); }

    public static readonly DependencyProperty LinkToolTipProperty =
        DependencyProperty.Register(nameof(LinkToolTip), typeof(string), typeof(LowStockCard),
            new PropertyMetadata(string.Empty));

    public string LinkToolTip { get => (string)GetValue(LinkToolTipProperty); set => SetValue(LinkToolTipProperty, value); }

    /// <summary>Whether the calm "nothing urgent" note shows — see <see cref="RefreshEmpty"/>.</summary>
    public static readonly DependencyProperty EmptyVisibilityProperty =
        DependencyProperty.Register(nameof(EmptyVisibility), typeof(Visibility), typeof(LowStockCard),
            new PropertyMetadata(Visibility.Visible));

    public Visibility EmptyVisibility
    {
        get => (Visibility)GetValue(EmptyVisibilityProperty);
        private set => SetValue(EmptyVisibilityProperty, value);
    }

    /// <summary>The row's "{left} left" line, formatted here so the row template can
    /// call it from an {x:Bind} expression. <c>{left}</c> arrives already in the
    /// overview's locale/unit.</summary>
    public static string UnitsLeft(string left)
    {
        var fmt = StrExtension.Localization?.Get("Str_Dashboard_UnitsLeft") ?? "{0}";
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, fmt, left);
    }

    /// <summary>Re-subscribes when the collection is swapped.</summary>
    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((LowStockCard)d).Observe(e.NewValue as IEnumerable);

    /// <summary>The collection the card last watched. Held as a direct reference and
    /// detached explicitly by <see cref="Observe"/>.</summary>
    private INotifyCollectionChanged? _observed;

    private void Observe(IEnumerable? source)
    {
        if (_observed is not null)
            _observed.CollectionChanged -= OnCollectionChanged;

        _observed = source as INotifyCollectionChanged;
        if (_observed is not null)
            _observed.CollectionChanged += OnCollectionChanged;

        RefreshEmpty();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshEmpty();

    private void RefreshEmpty()
        => EmptyVisibility = ItemsSource?.GetEnumerator().MoveNext() == true
            ? Visibility.Collapsed
            : Visibility.Visible;
}
