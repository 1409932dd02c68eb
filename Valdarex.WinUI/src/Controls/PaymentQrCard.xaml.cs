/*
 * Shows a payment QR image on a square plate, with an account line and a hint exposed as bindable
 * dependency properties. FitPlate sizes the plate when the card resizes and when QrSize changes.
 * The helper methods turn the untyped QrSource into an image and into opposite visibilities, so
 * the QR and an unavailable state never show together.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Valdarex.WinUI.Controls;

/// <summary>Reference-money QR presentation. It owns only presentation/layout.</summary>
public sealed partial class PaymentQrCard : UserControl
{
    public PaymentQrCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Typed as object, so any value can be bound, but only an ImageSource renders as the QR image.
    /// </summary>
    public static readonly DependencyProperty QrSourceProperty =
        DependencyProperty.Register(nameof(QrSource), typeof(object), typeof(PaymentQrCard), new PropertyMetadata(null));
    public object? QrSource { get => GetValue(QrSourceProperty); set => SetValue(QrSourceProperty, value); }

    public static readonly DependencyProperty AccountLineProperty =
        DependencyProperty.Register(nameof(AccountLine), typeof(string), typeof(PaymentQrCard), new PropertyMetadata(string.Empty));
    public string AccountLine { get => (string)GetValue(AccountLineProperty); set => SetValue(AccountLineProperty, value); }

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(PaymentQrCard), new PropertyMetadata(string.Empty));
    public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }

    public static readonly DependencyProperty QrSizeProperty =
        DependencyProperty.Register(nameof(QrSize), typeof(double), typeof(PaymentQrCard),
            new PropertyMetadata(280d, (d, _) => ((PaymentQrCard)d).FitPlate()));
    public double QrSize { get => (double)GetValue(QrSizeProperty); set => SetValue(QrSizeProperty, value); }

    private void Card_SizeChanged(object sender, SizeChangedEventArgs e) => FitPlate();

    private void FitPlate()
    {
        // Returns before the first layout pass, since the QrSize callback can fire while the width
        // is still zero.
        if (Card.ActualWidth <= 0) return;
        // Square within the card's inner width, never larger than QrSize and never smaller than 120px.
        var inner = Card.ActualWidth - Card.Padding.Left - Card.Padding.Right;
        // With 20 px padding on each side, a 240 px card gives side 200, a 400 px card is capped
        // at 280, and a 100 px card gives 120.
        var side = Math.Max(Math.Min(inner, QrSize), 120);
        QrPlate.Width = side;
        QrPlate.Height = side;
    }

    /// <summary>
    /// Any value that is not an ImageSource, such as a string, yields null.
    /// </summary>
    public ImageSource? ToImageSource(object? source) => source as ImageSource;
    public Visibility ToVisibility(object? source) => source is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ToUnavailableVisibility(object? source) => source is null ? Visibility.Visible : Visibility.Collapsed;
}
