namespace Valdarex.WinUI.Shell;

using System.ComponentModel;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.License;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

/// <summary>
/// Standalone shell for the license activation screen, shown before login
/// when no license (or an unusable one) is present. It owns its own window
/// so the boot sequence can block on it, then continue once the license
/// validates.
/// </summary>
public sealed partial class LicenseActivationWindow : Window
{
    private readonly LicenseViewModel _viewModel;
    private readonly Action _onActivated;
    private readonly Action _onExit;

    /// <summary>
    /// Guards <see cref="_onActivated"/> against firing more than once; the
    /// view model can report itself valid more than once.
    /// </summary>
    private bool _activated;

    private readonly TitleBarHelper _titleBar;

    internal TitleBarHelper TitleBar => _titleBar;

    public LicenseActivationWindow(
        LicenseViewModel viewModel,
        WinUiThemeService theme,
        ILocalizationService localization,
        Action onActivated,
        Action onExit)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(onActivated);
        ArgumentNullException.ThrowIfNull(onExit);

        _viewModel = viewModel;
        _onActivated = onActivated;
        _onExit = onExit;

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
            titleBackdrop: null);

        _titleBar.MetricsChanged += (_, _) => TitleStripRow.Height = new GridLength(_titleBar.HeightDip);

        LicenseHost.ShowDetails = false;
        LicenseHost.DataContext = viewModel;
        LicenseHost.EnsureInitialized();

        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Closed += (_, _) => viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    internal LicenseContent LicenseView => LicenseHost;

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LicenseViewModel.IsValid)
            && _viewModel.IsValid
            && !_activated)
        {
            _activated = true;

            if (!DispatcherQueue.TryEnqueue(() => _onActivated()))
            {
                _onActivated();
            }
        }
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => _onExit();
}
