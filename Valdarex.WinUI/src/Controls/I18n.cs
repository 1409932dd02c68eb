using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valdarex.WinUI.Localization;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// <c>controls:I18n.Key="..."</c> fills a button's content or a text block's text from the string table,
/// through the same service as <see cref="StrExtension"/>; without one the key itself is shown.
/// </summary>
public static class I18n
{
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(I18n), new PropertyMetadata(string.Empty, OnKeyChanged));

    public static string GetKey(DependencyObject element) => (string)element.GetValue(KeyProperty);

    public static void SetKey(DependencyObject element, string value) => element.SetValue(KeyProperty, value);

    private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var key = e.NewValue as string ?? string.Empty;
        var text = StrExtension.Localization?.Get(key) ?? key;
        switch (d)
        {
            case ContentControl content:
                content.Content = text;
                break;
            case TextBlock block:
                block.Text = text;
                break;
        }
    }
}
