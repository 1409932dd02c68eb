using System.Globalization;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    // "#AARRGGBB" from a Brush — keeps the assertion about the actual resolved
    // color, not about a SolidColorBrush instance identity.
    private static string ColorOf(Brush brush)
    {
        if (brush is not SolidColorBrush solid)
            return null;
        return string.Create(CultureInfo.InvariantCulture, $"#{solid.Color.A:X2}{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}");
    }

    private static string Localized(string key) =>
        Valdarex.WinUI.Localization.StrExtension.Localization?.Get(key) ?? key;

    /// <summary>
    /// Press que no depende de la ventana en primer plano.
    /// </summary>
    private static void Press(Microsoft.UI.Xaml.Controls.Button button) =>
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)!).Invoke();

    /// <summary>
    /// El primer boton visible con esa etiqueta.
    /// </summary>
    /// <param name="root">Raiz donde se busca.</param>
    /// <param name="key">Clave de la etiqueta.</param>
    /// <returns>El boton, o null si no esta.</returns>
    private static Microsoft.UI.Xaml.Controls.Button? ButtonLabelled(
        Microsoft.UI.Xaml.DependencyObject root, string key)
    {
        var label = Localized(key);
        return FindAllDescendants<Microsoft.UI.Xaml.Controls.Button>(root)
            .FirstOrDefault(b => b.Content as string == label && b.Visibility == Microsoft.UI.Xaml.Visibility.Visible);
    }

    /// <summary>
    /// Si el contenido de la ventana ya tiene el ancho pedido, con margen para el borde.
    /// </summary>
    private static bool ContentReached(Microsoft.UI.Xaml.Window window, double width)
    {
        var actual = ((Microsoft.UI.Xaml.FrameworkElement)window.Content).ActualWidth;
        return actual <= width + 1 && actual >= width - 24;
    }
}
