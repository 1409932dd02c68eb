/*
 * Builds a row "1 {CurrencyCode} = [text box] {BaseCurrencyCode}" in code, with the current-rate
 * line beneath it, and keeps the text box and the Rate property in step both ways. Each dependency
 * property pushes its new value into the matching child element from its change callback. Typing
 * writes Rate, and setting Rate writes the box. Equality guards on both paths stop the pair from
 * echoing each other.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A conversion rate typed as "1 USD = [rate] CUP", with the rate in force written below it.
/// The rate's text is two-way; a read-only input shows the rate without taking one.
/// </summary>
public sealed partial class ConversionRateInput : UserControl
{
    /// <summary>
    /// Changing either currency code rebuilds both labels through ShowCodes, so the two codes never
    /// need to be set in a fixed order.
    /// </summary>
    public static readonly DependencyProperty CurrencyCodeProperty = DependencyProperty.Register(
        nameof(CurrencyCode), typeof(string), typeof(ConversionRateInput),
        new PropertyMetadata(string.Empty, (d, _) => ((ConversionRateInput)d).ShowCodes()));

    public static readonly DependencyProperty BaseCurrencyCodeProperty = DependencyProperty.Register(
        nameof(BaseCurrencyCode), typeof(string), typeof(ConversionRateInput),
        new PropertyMetadata(string.Empty, (d, _) => ((ConversionRateInput)d).ShowCodes()));

    public static readonly DependencyProperty RateProperty = DependencyProperty.Register(
        nameof(Rate), typeof(string), typeof(ConversionRateInput),
        new PropertyMetadata(string.Empty, (d, e) => ((ConversionRateInput)d).ShowRate((string?)e.NewValue)));

    /// <summary>
    /// A null value is shown as empty text rather than passed to the text block.
    /// </summary>
    public static readonly DependencyProperty CurrentRateTextProperty = DependencyProperty.Register(
        nameof(CurrentRateText), typeof(string), typeof(ConversionRateInput),
        new PropertyMetadata(string.Empty, (d, e) => ((ConversionRateInput)d)._current.Text = (string?)e.NewValue ?? string.Empty));

    /// <summary>
    /// Only the text box becomes read-only, so the labels and the current-rate line look the same
    /// in both modes.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(ConversionRateInput),
        new PropertyMetadata(false, (d, e) => ((ConversionRateInput)d)._rate.IsReadOnly = (bool)e.NewValue));

    private readonly TextBlock _unit = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _rate = new() { MinWidth = 96 };
    private readonly TextBlock _base = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _current = new();

    public ConversionRateInput()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(_unit);
        row.Children.Add(_rate);
        row.Children.Add(_base);
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(row);
        panel.Children.Add(_current);
        Content = panel;
        // Copies typed text into Rate only when it differs. The Rate callback then calls ShowRate,
        // which finds the box already equal and leaves it alone, so typing "24" raises one Rate
        // change and no loop.
        _rate.TextChanged += (_, _) =>
        {
            if (_rate.Text != (Rate ?? string.Empty))
                Rate = _rate.Text;
        };
        // Change callbacks don't run for default values, so without this call the unit label would
        // stay blank until a code was set. With both codes still empty it reads "1  =".
        ShowCodes();
    }

    public string CurrencyCode
    {
        get => (string)GetValue(CurrencyCodeProperty);
        set => SetValue(CurrencyCodeProperty, value);
    }

    public string BaseCurrencyCode
    {
        get => (string)GetValue(BaseCurrencyCodeProperty);
        set => SetValue(BaseCurrencyCodeProperty, value);
    }

    /// <summary>How many base units one unit of <see cref="CurrencyCode"/> is worth, as typed.</summary>
    public string Rate
    {
        get => (string)GetValue(RateProperty);
        set => SetValue(RateProperty, value);
    }

    public string CurrentRateText
    {
        get => (string)GetValue(CurrentRateTextProperty);
        set => SetValue(CurrentRateTextProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    private void ShowCodes()
    {
        _unit.Text = "1 " + CurrencyCode + " =";
        _base.Text = BaseCurrencyCode;
    }

    /// <summary>
    /// Writes the box only when its text differs (null counts as empty), so a value that came from
    /// the box itself is not written back into it.
    /// </summary>
    private void ShowRate(string? rate)
    {
        if (_rate.Text != (rate ?? string.Empty))
            _rate.Text = rate ?? string.Empty;
    }
}
