namespace Valdarex.WinUI.Shell;

using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Views;
using Microsoft.UI.Xaml;

/// <summary>
/// Standalone shell for the authentication screen.
/// </summary>
/// <remarks>
/// The shell navigates into <see cref="LoginPage"/> and reserves inset room
/// at the page's top-right corner so the window's caption buttons stay clear
/// of the page's own controls.
/// </remarks>
public sealed partial class LoginWindow : Window
{
    private readonly TitleBarHelper _titleBar;

    public LoginWindow(
        LoginViewModel viewModel,
        WinUiThemeService theme,
        ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(localization);

        InitializeComponent();

        WindowTitles.Apply(this, localization);
        WindowIcon.Apply(this);

        theme.RegisterRoot(RootGrid);
        WindowSizing.ApplyMinimumSize(this, minWidth: 800, minHeight: 600);

        _titleBar = TitleBarHelper.Attach(
            this,
            RootGrid,
            theme,
            () => Page is { } page ? page.TopInteractive : [],
            TitleBarHelper.AuthGradientMiddle);

        _titleBar.MetricsChanged += (_, _) => ReserveInset();

        ContentFrame.Navigated += (_, _) => ReserveInset();
        ContentFrame.Navigate(
            typeof(LoginPage),
            viewModel,
            new Microsoft.UI.Xaml.Media.Animation.SuppressNavigationTransitionInfo());
    }

    internal TitleBarHelper TitleBar => _titleBar;

    internal LoginPage? Page => ContentFrame.Content as LoginPage;

    private void ReserveInset()
    {
        if (ContentFrame.Content is LoginPage page)
        {
            page.ReserveTopRight(_titleBar.RightInsetDip);
        }
    }
}
