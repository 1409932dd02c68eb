/*
 * Builds the settings form in code once the XAML is loaded: the constructor appends one text box,
 * checkbox or toggle switch per viewmodel property to named panels, and each control gets a
 * two-way binding that goes through the page's own ViewModel property instead of through
 * DataContext.
 */
using Valdarex.Ui.Core.Infrastructure;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Settings hub: cost sheet, pricing, POS options, backups, updates, sync, diagnostics.
/// The viewmodel does the work; this page is layout only.
/// </summary>
public sealed partial class SettingsPage : ViewModelPage
{
    public SettingsPage()
    {
        // Must run first, because CostSheetPanel, PricingPanel and PosPanel are created by the
        // loaded XAML and are not available before this call.
        InitializeComponent();

        // Cost sheet inputs, bound two-way to the viewmodel.
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetVacationPercentInput));
        // Each helper appends to the end of the panel's children, so the order of these calls is
        // the order in which the fields appear.
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetProductionOverheadPercentInput));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetOverheadSalarySharePercentInput));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetAdminOverheadPercentInput));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetDistributionOverheadPercentInput));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetPayrollTaxPercentInput));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetSalesTaxPercentInput));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetMaxProfitPercentInput));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetMonthlyVolumeInput));
        // This checkbox sits between the volume input and the rounding step.
        AddCheckBox(CostSheetPanel, nameof(SettingsViewModel.CostSheetVolumeIsPerDay));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetPriceRoundingStepInput));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetMaxOverheadProductionInput));
        AddTextInput(CostSheetPanel, nameof(SettingsViewModel.CostSheetMaxOverheadServicesInput));

        // Pricing
        AddTextInput(PricingPanel, nameof(SettingsViewModel.DefaultMarginInput));

        // POS options
        AddTextInput(PosPanel, nameof(SettingsViewModel.PosName));
        AddTextInput(PosPanel, nameof(SettingsViewModel.PinnedLimitInput));
        AddToggle(PosPanel, nameof(SettingsViewModel.PosFreeLinesEnabled));
        AddToggle(PosPanel, nameof(SettingsViewModel.PosEditLinesEnabled));
        AddToggle(PosPanel, nameof(SettingsViewModel.PosUseCustomersEnabled));
        AddToggle(PosPanel, nameof(SettingsViewModel.PosUseOrdersEnabled));
    }

    private void AddTextInput(Panel host, string property)
    {
        var box = new FormTextBox();
        // The property name comes from nameof, so renaming a viewmodel property fails the build.
        // The path string itself is only checked when the binding runs.
        box.SetBinding(FormTextBox.TextProperty, TwoWay(property));
        host.Children.Add(box);
    }

    private void AddCheckBox(Panel host, string property)
    {
        var check = new CheckBox();
        check.SetBinding(ToggleButton.IsCheckedProperty, TwoWay(property));
        host.Children.Add(check);
    }

    private void AddToggle(Panel host, string property)
    {
        var toggle = new ToggleSwitch();
        toggle.SetBinding(ToggleSwitch.IsOnProperty, TwoWay(property));
        host.Children.Add(toggle);
    }

    /// <summary>
    /// A new binding is built for each control. With the page as Source, "PosName" becomes the path
    /// "ViewModel.PosName", which is resolved on the page whatever DataContext is set. TwoWay sends
    /// the user's edits back to the viewmodel.
    /// </summary>
    private Binding TwoWay(string property) => new()
    {
        Source = this,
        Path = new PropertyPath("ViewModel." + property),
        Mode = BindingMode.TwoWay,
    };
}
