/*
 * The install wizard's body inside InstallWizardSetupWindow, bound to the InstallWizardViewModel
 * set as its DataContext. Each step has a panel, and the one for the model's current step is the
 * only one shown. Passwords are never bound: the boxes push their text into the model, and empty
 * themselves when the model reports it has dropped the password.
 */
using System.ComponentModel;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Views.Install;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class InstallWizardContent : UserControl
{
    private InstallWizardViewModel? _viewModel;

    public InstallWizardContent()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as InstallWizardViewModel);
    }

    /// <summary>The wizard's view model: the DataContext it was given.</summary>
    public InstallWizardViewModel? ViewModel => _viewModel;

    /// <summary>Keeps the top of the wizard clear of the window's caption band.</summary>
    internal void ReserveTop(double height)
    {
        Scroller.Margin = new Thickness(0, height, 0, 0);
    }

    private void Attach(InstallWizardViewModel? viewModel)
    {
        if (ReferenceEquals(viewModel, _viewModel))
        {
            return;
        }

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.PasswordCleared -= OnPasswordCleared;
        }

        _viewModel = viewModel;
        if (viewModel is not null)
        {
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            viewModel.PasswordCleared += OnPasswordCleared;
        }

        ShowStep();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InstallWizardViewModel.Step))
        {
            ShowStep();
        }
    }

    private void ShowStep()
    {
        var step = _viewModel?.Step;
        ChooseModePanel.Visibility = VisibleOn(step, InstallWizardStep.ChooseMode);
        InstanceNamePanel.Visibility = VisibleOn(step, InstallWizardStep.InstanceName);
        LocalPanel.Visibility = VisibleOn(step, InstallWizardStep.Local);
        ConnectedPanel.Visibility = VisibleOn(step, InstallWizardStep.Connected);
        ChooseOrganizationPanel.Visibility = VisibleOn(step, InstallWizardStep.ChooseOrganization);
        ActivationPanel.Visibility = VisibleOn(step, InstallWizardStep.Activation);
        RecoveryCodePanel.Visibility = VisibleOn(step, InstallWizardStep.RecoveryCode);
    }

    private static Visibility VisibleOn(InstallWizardStep? step, InstallWizardStep panel) =>
        step == panel ? Visibility.Visible : Visibility.Collapsed;

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null && sender is PasswordBox box)
        {
            _viewModel.AdminPassword = box.Password;
        }
    }

    private void OnPasswordCleared(object? sender, EventArgs e)
    {
        LocalPasswordBox.Password = string.Empty;
        JoinPasswordBox.Password = string.Empty;
    }

    private void OnOrganizationClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: OrganizationChoice choice })
        {
            _viewModel?.ChooseOrganizationCommand.Execute(choice);
        }
    }
}
