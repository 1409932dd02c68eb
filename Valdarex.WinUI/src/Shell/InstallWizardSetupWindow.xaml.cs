/*
 * Builds the setup wizard's window. After null checks and XAML setup, it applies the title and
 * icon, registers the root grid with the theme service, sets a 560x640 minimum size and attaches a
 * title bar with the primary backdrop. Finally it binds the view model to the hosted wizard.
 */
namespace Valdarex.WinUI.Shell;

using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.WinUI.Services;
using Microsoft.UI.Xaml;

/// <summary>
/// Full canvas the setup wizard owns while it runs.
/// </summary>
public sealed partial class InstallWizardSetupWindow : Window
{
    private readonly TitleBarHelper _titleBar;

    public InstallWizardSetupWindow(
        InstallWizardViewModel viewModel,
        WinUiThemeService theme,
        ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(localization);

        InitializeComponent();

        WindowTitles.Apply(this, localization);
        WindowIcon.Apply(this);

        theme.RegisterRoot(RootGrid);
        WindowSizing.ApplyMinimumSize(this, minWidth: 560, minHeight: 640);

        _titleBar = TitleBarHelper.Attach(
            this,
            RootGrid,
            theme,
            interactiveElements: null,
            titleBackdrop: TitleBarHelper.PrimaryBackdrop);

        // On each title bar metrics change, the wizard reserves that height at its top so its
        // content stays below the caption area.
        _titleBar.MetricsChanged += (_, _) => WizardHost.ReserveTop(_titleBar.HeightDip);

        WizardHost.DataContext = viewModel;
    }

    internal TitleBarHelper TitleBar => _titleBar;

    internal Views.InstallWizardContent WizardView => WizardHost;
}
