using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Valdarex.WinUI.Controls;

public sealed partial class RowOverflowMenu : UserControl
{
    public static readonly DependencyProperty MenuContentProperty =
        DependencyProperty.Register(nameof(MenuContent), typeof(object), typeof(RowOverflowMenu), new PropertyMetadata(null));

    public static readonly DependencyProperty MenuContextProperty =
        DependencyProperty.Register(nameof(MenuContext), typeof(RowOverflowContext), typeof(RowOverflowMenu), new PropertyMetadata(null));

    // Width and height of the toggle button. Null (the default) falls back to the
    // RowOverflowButtonSize resource.
    public static readonly DependencyProperty ButtonSizeProperty =
        DependencyProperty.Register(nameof(ButtonSize), typeof(double?), typeof(RowOverflowMenu), new PropertyMetadata(null));

    public RowOverflowMenu()
    {
        InitializeComponent();
        PopupBorder.AddHandler(UIElement.TappedEvent, new Microsoft.UI.Xaml.Input.TappedEventHandler(OnMenuItemClicked), handledEventsToo: true);
    }

    public object? MenuContent
    {
        get => GetValue(MenuContentProperty);
        set => SetValue(MenuContentProperty, value);
    }

    public RowOverflowContext? MenuContext
    {
        get => (RowOverflowContext?)GetValue(MenuContextProperty);
        set => SetValue(MenuContextProperty, value);
    }

    public double? ButtonSize
    {
        get => (double?)GetValue(ButtonSizeProperty);
        set => SetValue(ButtonSizeProperty, value);
    }

    // XAML-callable size of the toggle button, falling back to the RowOverflowButtonSize resource.
    public double EffectiveButtonSize(double? buttonSize) =>
        buttonSize ?? (double)Application.Current.Resources["RowOverflowButtonSize"];

    // Refreshes the x:Bind values each time the flyout opens.
    private void MenuFlyout_Opening(object sender, object e) => Bindings.Update();

    // Any tap inside the flyout closes it, including taps the content already handled.
    private void OnMenuItemClicked(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => MenuFlyout.Hide();
}
