/*
 * Ties each control on the settings page to a property or command of the page's view model, using
 * one small helper. InitializeViewModelBindings calls Bind once per control property. Bind builds
 * a binding rooted at the page's own ViewModel property and can wrap a plain function as the
 * converter. Converted bindings only carry values from the view model to the control. The two
 * visibility functions and the nested converter class serve those converted bindings.
 */
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using System;

namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
    /// <summary>
    /// Connects the page's editors, toggles, combo boxes and tab buttons to
    /// ViewModel. Text editors write back to the view model; option lists are
    /// read once; everything else follows the view model.
    /// </summary>
    private void InitializeViewModelBindings()
    {
        // Updates, account and re-authentication
        Bind(UpdatesSourceBox, TextBox.TextProperty, "Updates.Source", BindingMode.TwoWay);
        // The password, re-authentication and server fields are two-way, so whatever the user
        // types flows straight into the view model. They carry no converter, which keeps
        // write-back working.
        Bind(CurrentPasswordBox, PasswordBox.PasswordProperty, "CurrentPassword", BindingMode.TwoWay);
        Bind(NewPasswordBox, PasswordBox.PasswordProperty, "NewPassword", BindingMode.TwoWay);
        Bind(ConfirmPasswordBox, PasswordBox.PasswordProperty, "ConfirmPassword", BindingMode.TwoWay);
        Bind(ReauthCodeBox, TextBox.TextProperty, "ReauthCode", BindingMode.TwoWay);
        Bind(ReauthEmailBox, TextBox.TextProperty, "ReauthEmail", BindingMode.TwoWay);
        Bind(ReauthPasswordBox, PasswordBox.PasswordProperty, "ReauthPassword", BindingMode.TwoWay);
        Bind(ConnectUrlBox, TextBox.TextProperty, "ConnectUrl", BindingMode.TwoWay);
        Bind(NewServerUrlBox, TextBox.TextProperty, "NewServerUrl", BindingMode.TwoWay);
        Bind(BusinessNameBox, TextBox.TextProperty, "BusinessName", BindingMode.TwoWay);

        // Business icon
        Bind(BusinessIconErrorText, TextBlock.TextProperty, "BusinessIconError");
        // Command bindings use the default one-way mode. The button follows the command's
        // CanExecute state.
        Bind(ChangeBusinessIconButton, ButtonBase.CommandProperty, "ChangeBusinessIconCommand");
        // The reset button and the image share one flag. The default glyph on the next line takes
        // the opposite value, so exactly one of glyph and image shows: with the flag true, the
        // image is visible and the glyph collapsed.
        Bind(ResetBusinessIconButton, UIElement.VisibilityProperty, "HasCustomBusinessIcon", convert: ToVisibility);
        Bind(ResetBusinessIconButton, ButtonBase.CommandProperty, "ResetBusinessIconCommand");
        Bind(BusinessIconDefaultGlyph, UIElement.VisibilityProperty, "HasCustomBusinessIcon", convert: v => VisibleUnless(v is true));
        Bind(BusinessIconImage, UIElement.VisibilityProperty, "HasCustomBusinessIcon", convert: ToVisibility);
        // A null preview converts to UnsetValue rather than null. The binding then leaves Source
        // at its default instead of handing null to AsImageSource.
        Bind(BusinessIconImage, Image.SourceProperty, "BusinessIconPreview",
            convert: v => v is null ? DependencyProperty.UnsetValue : VisibilityHelpers.AsImageSource(v));

        // Instance name
        Bind(InstanceNameBox, FormTextBox.TextProperty, "InstanceName", BindingMode.TwoWay);
        Bind(InstanceNameErrorText, TextBlock.TextProperty, "InstanceNameError");
        // The message text and its visibility come from separate properties. An error string is
        // hidden unless HasInstanceNameError is true.
        Bind(InstanceNameErrorText, UIElement.VisibilityProperty, "HasInstanceNameError", convert: BoolToVisibility);

        // Sections that require settings management
        Bind(InstanceNamePanel, UIElement.VisibilityProperty, "HasSettingsManage", convert: BoolToVisibility);
        Bind(CostSheetSettingsPanel, UIElement.VisibilityProperty, "HasSettingsManage", convert: BoolToVisibility);
        Bind(CostMarginSettingsPanel, UIElement.VisibilityProperty, "HasSettingsManage", convert: BoolToVisibility);

        // Cost sheet
        Bind(CostSheetActivityCombo, FormComboBox.ItemsSourceProperty, "CostSheetActivityOptions", BindingMode.OneTime);
        Bind(CostSheetVacationPercentBox, FormTextBox.TextProperty, "CostSheetVacationPercentInput", BindingMode.TwoWay);
        Bind(CostSheetProductionOverheadPercentBox, FormTextBox.TextProperty, "CostSheetProductionOverheadPercentInput", BindingMode.TwoWay);
        Bind(CostSheetOverheadSalarySharePercentBox, FormTextBox.TextProperty, "CostSheetOverheadSalarySharePercentInput", BindingMode.TwoWay);
        Bind(CostSheetAdminOverheadPercentBox, FormTextBox.TextProperty, "CostSheetAdminOverheadPercentInput", BindingMode.TwoWay);
        Bind(CostSheetDistributionOverheadPercentBox, FormTextBox.TextProperty, "CostSheetDistributionOverheadPercentInput", BindingMode.TwoWay);
        Bind(CostSheetPayrollTaxPercentBox, FormTextBox.TextProperty, "CostSheetPayrollTaxPercentInput", BindingMode.TwoWay);
        Bind(CostSheetSalesTaxPercentBox, FormTextBox.TextProperty, "CostSheetSalesTaxPercentInput", BindingMode.TwoWay);
        Bind(CostSheetMaxProfitPercentBox, FormTextBox.TextProperty, "CostSheetMaxProfitPercentInput", BindingMode.TwoWay);
        Bind(CostSheetMonthlyVolumeBox, FormTextBox.TextProperty, "CostSheetMonthlyVolumeInput", BindingMode.TwoWay);
        // IsChecked is a nullable bool, written back two-way to CostSheetVolumeIsPerDay.
        Bind(CostSheetVolumePerDayCheck, ToggleButton.IsCheckedProperty, "CostSheetVolumeIsPerDay", BindingMode.TwoWay);
        Bind(CostSheetComponentUpdateCombo, FormComboBox.ItemsSourceProperty, "CostSheetComponentUpdateOptions", BindingMode.OneTime);
        Bind(CostSheetErrorBanner, FormErrorBanner.ErrorMessageProperty, "CostSheetError");
        // Both signer combos read the same CostSheetSigners collection.
        Bind(CostSheetFirstSignerCombo, FormComboBox.ItemsSourceProperty, "CostSheetSigners", BindingMode.OneTime);
        Bind(CostSheetSecondSignerCombo, FormComboBox.ItemsSourceProperty, "CostSheetSigners", BindingMode.OneTime);
        Bind(CostSheetPriceRoundingStepBox, FormTextBox.TextProperty, "CostSheetPriceRoundingStepInput", BindingMode.TwoWay);
        Bind(CostSheetPriceRoundingCombo, FormComboBox.ItemsSourceProperty, "CostSheetPriceRoundingOptions", BindingMode.OneTime);
        Bind(CostSheetMaxOverheadProductionBox, FormTextBox.TextProperty, "CostSheetMaxOverheadProductionInput", BindingMode.TwoWay);
        Bind(CostSheetMaxOverheadServicesBox, FormTextBox.TextProperty, "CostSheetMaxOverheadServicesInput", BindingMode.TwoWay);

        // Cost margin and pricing
        Bind(CostMarginFormulaCombo, FormComboBox.ItemsSourceProperty, "CostMarginFormulaOptions", BindingMode.OneTime);
        Bind(DefaultMarginBox, FormTextBox.TextProperty, "DefaultMarginInput", BindingMode.TwoWay);
        Bind(PriceRoundingCombo, FormComboBox.ItemsSourceProperty, "PriceRoundingOptions", BindingMode.OneTime);
        Bind(BillDenominationsBox, FormTextBox.TextProperty, "BillDenominationsInput", BindingMode.TwoWay);

        // Purchases
        Bind(PurchaseDestinationCombo, FormComboBox.ItemsSourceProperty, "PurchaseDestinationOptions", BindingMode.OneTime);

        // POS
        Bind(PosNameBox, FormTextBox.TextProperty, "PosName", BindingMode.TwoWay);
        // No mode is given, so this binding is one-way: it shows PinnedLimitInput but does not
        // write typed text back through the binding. The toggles below use the same default mode.
        Bind(PinnedLimitBox, FormTextBox.TextProperty, "PinnedLimitInput");
        Bind(OutOfStockCombo, FormComboBox.ItemsSourceProperty, "OutOfStockOptions", BindingMode.OneTime);
        Bind(FreeLinesToggle, ToggleSwitch.IsOnProperty, "PosFreeLinesEnabled");
        Bind(EditLinesToggle, ToggleSwitch.IsOnProperty, "PosEditLinesEnabled");
        Bind(UseCustomersToggle, ToggleSwitch.IsOnProperty, "PosUseCustomersEnabled");
        // OneTime with a converter: the row's visibility is decided once from CanUseOrdersSwitch
        // and does not follow later changes.
        Bind(UseOrdersRow, UIElement.VisibilityProperty, "CanUseOrdersSwitch", BindingMode.OneTime, BoolToVisibility);
        Bind(UseOrdersToggle, ToggleSwitch.IsOnProperty, "PosUseOrdersEnabled");
        // The switch stays visible but is disabled whenever CanChangeUseOrders is false.
        Bind(UseOrdersToggle, Control.IsEnabledProperty, "CanChangeUseOrders");

        // Tab buttons
        foreach (var tabButton in new FrameworkElement[]
        {
            GeneralTabButton, BusinessTabButton, CostSheetTabButton, PurchasesTabButton,
            PosTabButton, AccountTabButton, AuditLogTabButton, DevicesTabButton,
            LicenseTabButton, ServerTabButton, UpdatesTabButton,
        })
        {
            // Every tab button is bound to the same SetTabCommand.
            Bind(tabButton, SettingsTabButton.CommandProperty, "SetTabCommand");
        }

        // The remaining tabs hide by permission. Both converters map only a boxed true to visible,
        // so null or a non-bool value collapses the tab.
        Bind(PurchasesTabButton, UIElement.VisibilityProperty, "HasPurchaseSettings", convert: BoolToVisibility);
        Bind(AuditLogTabButton, UIElement.VisibilityProperty, "CanViewAuditLog", convert: ToVisibility);
        Bind(DevicesTabButton, UIElement.VisibilityProperty, "CanManageDevices", convert: ToVisibility);
        Bind(LicenseTabButton, UIElement.VisibilityProperty, "CanLicense", convert: ToVisibility);
        Bind(UpdatesTabButton, UIElement.VisibilityProperty, "CanUpdate", convert: ToVisibility);
    }

    /// <summary>
    /// Pattern-matches the boxed value, so null and non-bool inputs give Collapsed rather than
    /// throwing.
    /// </summary>
    private static object? ToVisibility(object? value) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Maps a non-bool or null value to false before calling the shared helper, so its result is
    /// that helper's false case.
    /// </summary>
    private static object? BoolToVisibility(object? value) =>
        VisibilityHelpers.BoolToVisibility(value is true);

    /// <summary>
    /// Without a mode, a binding is one-way. Without a converter, the value passes through
    /// unchanged.
    /// </summary>
    private void Bind(
        FrameworkElement target,
        DependencyProperty property,
        string path,
        BindingMode mode = BindingMode.OneWay,
        Func<object?, object?>? convert = null)
    {
        // The source is the page itself and the path starts at ViewModel, not at the view model
        // object read now. The binding therefore resolves through the page's ViewModel property:
        // for example, the path "PosName" becomes "ViewModel.PosName".
        var binding = new Binding
        {
            Source = this,
            Path = new PropertyPath("ViewModel." + path),
            Mode = mode,
        };
        if (convert is not null)
        {
            // Each call gets its own converter instance around the given function.
            binding.Converter = new FunctionConverter(convert);
        }
        // SetBinding replaces any earlier binding on the same property of the target. Two calls
        // for one control only coexist when they bind different properties, as
        // ResetBusinessIconButton does.
        target.SetBinding(property, binding);
    }

    private sealed class FunctionConverter : IValueConverter
    {
        /// <summary>
        /// The function is stored once and applied to every value passing from source to target.
        /// </summary>
        private readonly Func<object?, object?> _convert;

        public FunctionConverter(Func<object?, object?> convert)
        {
            _convert = convert;
        }

        /// <summary>
        /// The target type, parameter and language are ignored; only the value reaches the
        /// function.
        /// </summary>
        public object? Convert(object value, Type targetType, object parameter, string language) => _convert(value);

        /// <summary>
        /// Returning UnsetValue means a converted binding never writes back to the view model. That
        /// is why every two-way binding above has no converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language) => DependencyProperty.UnsetValue;
    }
}
