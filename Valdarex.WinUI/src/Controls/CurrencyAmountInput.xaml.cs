using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Valdarex.WinUI.Services;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A currency-amount input rendered with the <c>FloatingLabel</c> convention.
/// The currency label (code or symbol, e.g. <c>USD</c>) floats above the
/// amount field while it is focused.
/// </summary>
public sealed partial class CurrencyAmountInput : UserControl
{
    public static readonly DependencyProperty CurrencyLabelProperty = DependencyProperty.Register(
        nameof(CurrencyLabel), typeof(string), typeof(CurrencyAmountInput),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty AmountProperty = DependencyProperty.Register(
        nameof(Amount), typeof(decimal), typeof(CurrencyAmountInput),
        new PropertyMetadata(0m, (d, _) => ((CurrencyAmountInput)d).OnAmountChanged()));

    public static readonly DependencyProperty IsFocusedProperty = DependencyProperty.Register(
        nameof(IsFocused), typeof(bool), typeof(CurrencyAmountInput),
        new PropertyMetadata(false));

    /// <summary>Currency code or symbol the amount is denominated in ("USD", "Php", "$").</summary>
    public string CurrencyLabel
    {
        get => (string)GetValue(CurrencyLabelProperty);
        set => SetValue(CurrencyLabelProperty, value);
    }

    /// <summary>The amount as a <c>decimal</c>, kept in sync with the text field.</summary>
    public decimal Amount
    {
        get => (decimal)GetValue(AmountProperty);
        set => SetValue(AmountProperty, value);
    }

    /// <summary>True while the text field has keyboard focus — drives the label's active state.</summary>
    public bool IsFocused
    {
        get => (bool)GetValue(IsFocusedProperty);
        private set => SetValue(IsFocusedProperty, value);
    }

    private bool _syncingText;

    public CurrencyAmountInput()
    {
        InitializeComponent();
        TextBoxPart.Text = FormatAmount(Amount);
    }

    private static string FormatAmount(decimal amount) =>
        amount.ToString("N2", CultureInfo.CurrentCulture);

    private static bool TryParse(string? text, out decimal value) =>
        DecimalInput.TryParse(text, out value);

    private void OnAmountChanged()
    {
        if (TextBoxPart is null) return;
        if (TryParse(TextBoxPart.Text, out var parsed) && parsed == Amount) return;
        SetText(FormatAmount(Amount));
    }

    private void SetText(string text)
    {
        _syncingText = true;
        try
        {
            TextBoxPart.Text = text;
        }
        finally
        {
            _syncingText = false;
        }
    }

    private void TextBoxPart_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingText) return;
        if (TryParse(TextBoxPart.Text, out var parsed) && parsed != Amount)
        {
            Amount = parsed;
        }
    }

    private void TextBoxPart_FocusChanged(object sender, RoutedEventArgs e)
    {
        IsFocused = TextBoxPart.FocusState != FocusState.Unfocused;
        if (IsFocused)
        {
            TextBoxPart.SelectAll();
        }
        else if (TryParse(TextBoxPart.Text, out var parsed))
        {
            SetText(FormatAmount(parsed));
        }
        else
        {
            SetText(FormatAmount(Amount));
        }
    }
}
