using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Banner inline de error. Se oculta automáticamente cuando ErrorMessage está vacío.
/// Uso: <control:FormErrorBanner ErrorMessage="{x:Bind ViewModel.ErrorMessage, Mode=OneWay}" Margin="0 0 0 12" />
/// </summary>
public sealed partial class FormErrorBanner : UserControl
{
    public static readonly DependencyProperty ErrorMessageProperty =
        DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(FormErrorBanner), new PropertyMetadata(string.Empty));

    public FormErrorBanner() => InitializeComponent();

    public string ErrorMessage
    {
        get => (string)GetValue(ErrorMessageProperty);
        set => SetValue(ErrorMessageProperty, value);
    }

    public Visibility ToVisibility(string errorMessage) =>
        string.IsNullOrEmpty(errorMessage) ? Visibility.Collapsed : Visibility.Visible;
}
