/*
 * Code-behind for the operator console window, which passes control events to one shared view
 * model. The constructor applies the title, icon and theme, sets a 640x640 minimum size and
 * attaches a title bar, then binds the view model to the root grid. The handlers either copy
 * control state into sub-models (password, status filter, plan ids) or run view-model commands
 * with the item carried in the clicked element's Tag. The local-license handlers copy or save the
 * issued token.
 */
namespace Valdarex.WinUI.Shell;

using System.IO;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Operator;
using Valdarex.Ui.Core.Services;
using Valdarex.WinUI.Services;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// <summary>
/// Operator console: the operator's standalone window for managing
/// businesses, licenses, plans, and devices.
/// </summary>
public sealed partial class OperatorConsoleWindow : Window
{
    private readonly OperatorConsoleViewModel _viewModel;
    private readonly TitleBarHelper _titleBar;
    private readonly IFilePicker _filePicker;

    public OperatorConsoleWindow(
        OperatorConsoleViewModel viewModel,
        WinUiThemeService theme,
        ILocalizationService localization,
        IFilePicker filePicker)
    {
        _filePicker = filePicker;
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(localization);

        _viewModel = viewModel;

        InitializeComponent();

        WindowTitles.Apply(this, localization);
        WindowIcon.Apply(this);

        theme.RegisterRoot(RootGrid);
        WindowSizing.ApplyMinimumSize(this, minWidth: 640, minHeight: 640);

        _titleBar = TitleBarHelper.Attach(
            this,
            RootGrid,
            theme,
            interactiveElements: null,
            titleBackdrop: null);

        // Sizes the title strip row to the title bar's height whenever its metrics change, keeping
        // the content below the caption area.
        _titleBar.MetricsChanged += (_, _) => TitleStripRow.Height = new GridLength(_titleBar.HeightDip);

        // Setting the root's DataContext once lets every control in the
        // console bind to the view model.
        RootGrid.DataContext = viewModel;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Pushes each keystroke into the model as it happens.
        _viewModel.SignIn.Password = OperatorPasswordBox.Password;
    }

    private void OnStatusChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only combo items whose Tag is a string change the filter; a cleared selection or an item
        // without a string Tag leaves the status as it was.
        if (StatusBox.SelectedItem is ComboBoxItem { Tag: string status })
        {
            _viewModel.Businesses.Status = status;
        }
    }

    private void OnOpenBusiness(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: OrganizationSummaryDto org })
        {
            _viewModel.OpenBusinessCommand.Execute(org);
        }
    }

    private void OnRevokeDevice(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: DeviceDto device })
        {
            _viewModel.RevokeDeviceCommand.Execute(device);
        }
    }

    private void OnBusinessPlanChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection yields null, so the form's plan id is reset rather than kept at the
        // previous plan.
        _viewModel.Business.FormPlanId = (BusinessPlanBox.SelectedItem as PlanDto)?.Id;
    }

    private void OnLocalPlanChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.LocalLicense.FormPlanId = (LocalPlanBox.SelectedItem as PlanDto)?.Id;
    }

    private void OnEditPlan(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: PlanDto { } plan })
        {
            _viewModel.EditPlanCommand.Execute(plan);
        }
    }

    private void OnDeletePlan(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: PlanDto plan })
        {
            _viewModel.DeletePlanCommand.Execute(plan);
        }
    }

    private void OnCopyLocalToken(object sender, RoutedEventArgs e)
    {
        var issued = _viewModel.LocalLicense.Issued;
        // Nothing is copied until a license has been issued.
        if (issued is null)
        {
            return;
        }

        var data = new DataPackage();
        data.SetText(issued.Token);
        Clipboard.SetContent(data);
    }

    private async void OnSaveLocalToken(object sender, RoutedEventArgs e)
    {
        var issued = _viewModel.LocalLicense.Issued;
        if (issued is null)
        {
            return;
        }

        // Every character that is not a letter or digit becomes a dash, so customer "Acme Co."
        // gives "Acme-Co-" and the suggested name valdarex-license-Acme-Co-.txt.
        var safeName = new string([.. issued.Customer.Select(c => char.IsLetterOrDigit(c) ? c : '-')]);
        var suggested = $"valdarex-license-{safeName}.txt";

        var path = await _filePicker.PickFileToSaveAsync("Text (*.txt)|*.txt", suggested);
        // A null path from the picker writes nothing.
        if (path is not null)
        {
            await File.WriteAllTextAsync(path, issued.Token);
        }
    }

    /// <summary>
    /// Leaving only closes this window.
    /// </summary>
    private void OnLeave(object sender, RoutedEventArgs e) => Close();
}
