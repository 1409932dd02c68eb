/*
 * Builds the settings page's controls in code and keeps them in step with the view model through
 * hand-written bindings. InitializeBindings detaches from any earlier view model, attaches the
 * control-to-view-model handlers once, fills the combo boxes' item sources, and then registers one
 * refresh action per view-model property name through Bind, running each action straight away.
 * When the view model raises PropertyChanged, OnViewModelPropertyChanged runs the actions stored
 * for that name, or every action when the name is null or empty. The state shared between these
 * methods is the action dictionary, the subscribed view model and a flag that keeps the control
 * handlers from being attached twice.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Valdarex.Ui.Core;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
    /// <summary>
    /// Maps each view-model property name to a delegate that may combine several refresh actions.
    /// InitializeBindings clears it and rebuilds it, so it only ever holds actions that read the
    /// current view model.
    /// </summary>
    private readonly Dictionary<string, Action> _viewModelBindings = new();
    /// <summary>
    /// The view model whose PropertyChanged this page is subscribed to, kept so the handler can be
    /// removed before rebinding. It is null when there is no view model or when that view model
    /// does not implement INotifyPropertyChanged.
    /// </summary>
    private INotifyPropertyChanged? _boundViewModel;
    /// <summary>
    /// Set after the control event handlers are attached, so calling InitializeBindings again does
    /// not attach a second copy of each handler.
    /// </summary>
    private bool _twoWayBindingsHooked;

    // Sync status
    private readonly ProgressRing _syncIndicator = new();
    /// <summary>
    /// The full and compact versions of the status text, and of the last-sync run, are both written
    /// from the same view-model property.
    /// </summary>
    private readonly TextBlock _syncStatusText = new();
    private readonly TextBlock _syncStatusTextCompact = new();
    private readonly Run _lastSyncRun = new();
    private readonly Run _lastSyncRunCompact = new();

    // Account, updates and connection
    private readonly TextBox _updatesSourceBox = new();
    /// <summary>
    /// These boxes only send values to the view model, on PasswordChanged or LostFocus, from
    /// HookTwoWayBindings. No Bind action writes view-model values back into them.
    /// </summary>
    private readonly PasswordBox _currentPasswordBox = new();
    private readonly PasswordBox _newPasswordBox = new();
    private readonly PasswordBox _confirmPasswordBox = new();
    private readonly TextBox _reauthCodeBox = new();
    private readonly TextBox _reauthEmailBox = new();
    private readonly PasswordBox _reauthPasswordBox = new();
    private readonly TextBox _connectUrlBox = new();

    // General
    private readonly FormTextBox _businessNameBox = new();
    private readonly FormComboBox _languageCombo = new();
    private readonly FormComboBox _decimalSeparatorCombo = new();
    private readonly FormComboBox _themeCombo = new();
    private readonly TextBlock _baseCurrencyText = new();
    private readonly TextBlock _timezoneText = new();
    private readonly TextBlock _businessIconErrorText = new();
    private readonly Button _changeBusinessIconButton = new();
    private readonly Button _resetBusinessIconButton = new();
    private readonly Border _customBusinessIconMarker = new();
    private readonly FormTextBox _instanceNameBox = new();
    private readonly TextBlock _instanceNameErrorText = new();

    // Save rows: general, cost sheet, purchasing, POS
    private readonly SaveStatusRow[] _saveStatusRows =
    {
        new SaveStatusRow(), new SaveStatusRow(), new SaveStatusRow(), new SaveStatusRow(),
    };

    // Cost sheet
    private readonly FormComboBox _costSheetActivityCombo = new();
    private readonly FormTextBox _costSheetVacationPercentBox = new();
    private readonly FormTextBox _costSheetProductionOverheadPercentBox = new();
    private readonly FormTextBox _costSheetOverheadSalarySharePercentBox = new();
    private readonly FormTextBox _costSheetAdminOverheadPercentBox = new();
    private readonly FormTextBox _costSheetDistributionOverheadPercentBox = new();
    private readonly FormTextBox _costSheetPayrollTaxPercentBox = new();
    private readonly FormTextBox _costSheetSalesTaxPercentBox = new();
    private readonly FormTextBox _costSheetMaxProfitPercentBox = new();
    private readonly FormTextBox _costSheetMonthlyVolumeBox = new();
    private readonly ToggleButton _costSheetVolumePerDayToggle = new();
    private readonly FormComboBox _costSheetComponentUpdateCombo = new();
    private readonly FormErrorBanner _costSheetErrorBanner = new();
    private readonly FormComboBox _costSheetFirstSignerCombo = new();
    private readonly FormComboBox _costSheetSecondSignerCombo = new();
    private readonly FormTextBox _costSheetPriceRoundingStepBox = new();
    private readonly FormComboBox _costSheetPriceRoundingCombo = new();
    private readonly FormTextBox _costSheetMaxOverheadProductionBox = new();
    private readonly FormTextBox _costSheetMaxOverheadServicesBox = new();

    // Purchasing
    private readonly FormComboBox _costMarginFormulaCombo = new();
    private readonly FormTextBox _defaultMarginBox = new();
    private readonly FormComboBox _priceRoundingCombo = new();
    private readonly FormComboBox _purchaseDestinationCombo = new();

    // POS
    private readonly FormTextBox _posNameBox = new();
    private readonly FormTextBox _pinnedLimitBox = new();
    private readonly FormComboBox _outOfStockCombo = new();
    private readonly ToggleSwitch _posFreeLinesSwitch = new();
    private readonly ToggleSwitch _posEditLinesSwitch = new();
    private readonly ToggleSwitch _posUseCustomersSwitch = new();
    private readonly ToggleSwitch _posUseOrdersSwitch = new();

    // Tab strip
    private readonly SettingsTabButton[] _tabButtons =
    {
        new SettingsTabButton(), new SettingsTabButton(), new SettingsTabButton(), new SettingsTabButton(),
        new SettingsTabButton(), new SettingsTabButton(), new SettingsTabButton(), new SettingsTabButton(),
        new SettingsTabButton(), new SettingsTabButton(), new SettingsTabButton(),
    };

    /// <summary>
    /// These rely on fixed positions in the eleven-element _tabButtons array: 6, 7, 8 and 10. If
    /// the array is reordered, the permission bindings below will show or hide different tabs.
    /// </summary>
    private SettingsTabButton AuditLogTabButton => _tabButtons[6];
    private SettingsTabButton DevicesTabButton => _tabButtons[7];
    private SettingsTabButton LicenseTabButton => _tabButtons[8];
    private SettingsTabButton UpdatesTabButton => _tabButtons[10];

    private void InitializeBindings()
    {
        // Unsubscribing first stops an earlier view model from calling actions that are about to
        // be discarded. It also prevents a double subscription when the same view model is bound
        // again.
        if (_boundViewModel is not null)
            _boundViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _boundViewModel = null;
        // The old actions captured the previous viewModel local, so they must not survive into the
        // new binding.
        _viewModelBindings.Clear();

        // This runs before the null check, so the control handlers exist even without a view
        // model. They read ViewModel when each event fires, so they always follow whichever view
        // model is current.
        HookTwoWayBindings();

        // Each Bind lambda captures this local, not the ViewModel property. The actions keep
        // targeting this instance until the next InitializeBindings call replaces them.
        var viewModel = ViewModel;
        if (viewModel is null)
            return;

        // One-time values
        _languageCombo.ItemsSource = viewModel.Languages;
        _decimalSeparatorCombo.ItemsSource = viewModel.DecimalSeparatorOptions;
        _themeCombo.ItemsSource = viewModel.Themes;
        _timezoneText.Text = TimezoneDisplay;
        _costSheetActivityCombo.ItemsSource = viewModel.CostSheetActivityOptions;
        _costSheetComponentUpdateCombo.ItemsSource = viewModel.CostSheetComponentUpdateOptions;
        _costSheetFirstSignerCombo.ItemsSource = viewModel.CostSheetSigners;
        // Both signer combos share the same Signers collection.
        _costSheetSecondSignerCombo.ItemsSource = viewModel.CostSheetSigners;
        _costSheetPriceRoundingCombo.ItemsSource = viewModel.CostSheetPriceRoundingOptions;
        _costMarginFormulaCombo.ItemsSource = viewModel.CostMarginFormulaOptions;
        _priceRoundingCombo.ItemsSource = viewModel.PriceRoundingOptions;
        _purchaseDestinationCombo.ItemsSource = viewModel.PurchaseDestinationOptions;
        _outOfStockCombo.ItemsSource = viewModel.OutOfStockOptions;

        // Sync status
        Bind(nameof(viewModel.IsSyncing), () => _syncIndicator.Visibility = ToVisibility(viewModel.IsSyncing));
        Bind(nameof(viewModel.SyncStatusText), () =>
        {
            _syncStatusText.Text = viewModel.SyncStatusText;
            _syncStatusTextCompact.Text = viewModel.SyncStatusText;
        });
        Bind(nameof(viewModel.LastSyncText), () =>
        {
            _lastSyncRun.Text = viewModel.LastSyncText;
            _lastSyncRunCompact.Text = viewModel.LastSyncText;
        });

        // General
        Bind(nameof(viewModel.BusinessName), () => _businessNameBox.Text = viewModel.BusinessName);
        // Every save row receives the same command and the same status message, so the message set
        // by any save appears in all four rows.
        Bind(nameof(viewModel.SaveCommand), () =>
        {
            foreach (var row in _saveStatusRows)
                row.Command = viewModel.SaveCommand;
        });
        Bind(nameof(viewModel.StatusMessage), () =>
        {
            foreach (var row in _saveStatusRows)
                row.Message = viewModel.StatusMessage;
        });
        Bind(nameof(viewModel.BaseCurrencyDisplay), () => _baseCurrencyText.Text = viewModel.BaseCurrencyDisplay);
        Bind(nameof(viewModel.BusinessIconError), () => _businessIconErrorText.Text = viewModel.BusinessIconError);
        Bind(nameof(viewModel.ChangeBusinessIconCommand), () => _changeBusinessIconButton.Command = viewModel.ChangeBusinessIconCommand);
        // One boolean drives two controls: the reset button and the custom-icon marker are shown
        // or collapsed together.
        Bind(nameof(viewModel.HasCustomBusinessIcon), () =>
        {
            var visibility = ToVisibility(viewModel.HasCustomBusinessIcon);
            _resetBusinessIconButton.Visibility = visibility;
            _customBusinessIconMarker.Visibility = visibility;
        });
        Bind(nameof(viewModel.ResetBusinessIconCommand), () => _resetBusinessIconButton.Command = viewModel.ResetBusinessIconCommand);
        Bind(nameof(viewModel.InstanceName), () => _instanceNameBox.Text = viewModel.InstanceName);
        Bind(nameof(viewModel.InstanceNameError), () => _instanceNameErrorText.Text = viewModel.InstanceNameError);

        // Cost sheet
        Bind(nameof(viewModel.CostSheetVacationPercentInput), () => _costSheetVacationPercentBox.Text = viewModel.CostSheetVacationPercentInput);
        Bind(nameof(viewModel.CostSheetProductionOverheadPercentInput), () => _costSheetProductionOverheadPercentBox.Text = viewModel.CostSheetProductionOverheadPercentInput);
        Bind(nameof(viewModel.CostSheetOverheadSalarySharePercentInput), () => _costSheetOverheadSalarySharePercentBox.Text = viewModel.CostSheetOverheadSalarySharePercentInput);
        Bind(nameof(viewModel.CostSheetAdminOverheadPercentInput), () => _costSheetAdminOverheadPercentBox.Text = viewModel.CostSheetAdminOverheadPercentInput);
        Bind(nameof(viewModel.CostSheetDistributionOverheadPercentInput), () => _costSheetDistributionOverheadPercentBox.Text = viewModel.CostSheetDistributionOverheadPercentInput);
        Bind(nameof(viewModel.CostSheetPayrollTaxPercentInput), () => _costSheetPayrollTaxPercentBox.Text = viewModel.CostSheetPayrollTaxPercentInput);
        Bind(nameof(viewModel.CostSheetSalesTaxPercentInput), () => _costSheetSalesTaxPercentBox.Text = viewModel.CostSheetSalesTaxPercentInput);
        Bind(nameof(viewModel.CostSheetMaxProfitPercentInput), () => _costSheetMaxProfitPercentBox.Text = viewModel.CostSheetMaxProfitPercentInput);
        Bind(nameof(viewModel.CostSheetMonthlyVolumeInput), () => _costSheetMonthlyVolumeBox.Text = viewModel.CostSheetMonthlyVolumeInput);
        // A false value sets IsChecked to false, not to null, so the toggle never shows the
        // indeterminate state from this binding.
        Bind(nameof(viewModel.CostSheetVolumeIsPerDay), () => _costSheetVolumePerDayToggle.IsChecked = viewModel.CostSheetVolumeIsPerDay);
        Bind(nameof(viewModel.CostSheetError), () => _costSheetErrorBanner.ErrorMessage = viewModel.CostSheetError);
        Bind(nameof(viewModel.CostSheetPriceRoundingStepInput), () => _costSheetPriceRoundingStepBox.Text = viewModel.CostSheetPriceRoundingStepInput);
        Bind(nameof(viewModel.CostSheetMaxOverheadProductionInput), () => _costSheetMaxOverheadProductionBox.Text = viewModel.CostSheetMaxOverheadProductionInput);
        Bind(nameof(viewModel.CostSheetMaxOverheadServicesInput), () => _costSheetMaxOverheadServicesBox.Text = viewModel.CostSheetMaxOverheadServicesInput);

        // Purchasing
        Bind(nameof(viewModel.DefaultMarginInput), () => _defaultMarginBox.Text = viewModel.DefaultMarginInput);

        // POS
        Bind(nameof(viewModel.PosName), () => _posNameBox.Text = viewModel.PosName);
        Bind(nameof(viewModel.PinnedLimitInput), () => _pinnedLimitBox.Text = viewModel.PinnedLimitInput);
        Bind(nameof(viewModel.PosFreeLinesEnabled), () => _posFreeLinesSwitch.IsOn = viewModel.PosFreeLinesEnabled);
        Bind(nameof(viewModel.PosEditLinesEnabled), () => _posEditLinesSwitch.IsOn = viewModel.PosEditLinesEnabled);
        Bind(nameof(viewModel.PosUseCustomersEnabled), () => _posUseCustomersSwitch.IsOn = viewModel.PosUseCustomersEnabled);
        Bind(nameof(viewModel.PosUseOrdersEnabled), () => _posUseOrdersSwitch.IsOn = viewModel.PosUseOrdersEnabled);
        // Whether the switch can be changed is bound separately from its on/off value. A disabled
        // switch still shows PosUseOrdersEnabled.
        Bind(nameof(viewModel.CanChangeUseOrders), () => _posUseOrdersSwitch.IsEnabled = viewModel.CanChangeUseOrders);

        // Tabs
        Bind(nameof(viewModel.SetTabCommand), () =>
        {
            foreach (var tab in _tabButtons)
                tab.Command = viewModel.SetTabCommand;
        });
        Bind(nameof(viewModel.CanViewAuditLog), () => AuditLogTabButton.Visibility = ToVisibility(viewModel.CanViewAuditLog));
        Bind(nameof(viewModel.CanManageDevices), () => DevicesTabButton.Visibility = ToVisibility(viewModel.CanManageDevices));
        Bind(nameof(viewModel.CanLicense), () => LicenseTabButton.Visibility = ToVisibility(viewModel.CanLicense));
        Bind(nameof(viewModel.CanUpdate), () => UpdatesTabButton.Visibility = ToVisibility(viewModel.CanUpdate));

        // The cast goes through object because the view model's static type need not declare
        // INotifyPropertyChanged. If the runtime object does not implement it, nothing subscribes,
        // and the controls keep only the values written by the initial Bind calls.
        _boundViewModel = (object)viewModel as INotifyPropertyChanged;
        if (_boundViewModel is not null)
            _boundViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// Attaches, exactly once per page, the handlers that copy control input into the view model.
    /// Each handler does nothing while ViewModel is null.
    /// </summary>
    private void HookTwoWayBindings()
    {
        if (_twoWayBindingsHooked)
            return;
        _twoWayBindingsHooked = true;

        // Text is copied only when the box loses focus, not on every keystroke. It is also skipped
        // when the view model has no Updates object.
        _updatesSourceBox.LostFocus += (_, _) =>
        {
            var updates = ViewModel?.Updates;
            if (updates is not null)
                updates.Source = _updatesSourceBox.Text;
        };
        // Password boxes copy their value on every change, so the view model always holds the
        // latest characters typed.
        _currentPasswordBox.PasswordChanged += (_, _) =>
        {
            if (ViewModel is { } viewModel)
                viewModel.CurrentPassword = _currentPasswordBox.Password;
        };
        _newPasswordBox.PasswordChanged += (_, _) =>
        {
            if (ViewModel is { } viewModel)
                viewModel.NewPassword = _newPasswordBox.Password;
        };
        _confirmPasswordBox.PasswordChanged += (_, _) =>
        {
            if (ViewModel is { } viewModel)
                viewModel.ConfirmPassword = _confirmPasswordBox.Password;
        };
        // The reauth code, email and connect URL use LostFocus, like the updates source, so the
        // view model sees a new value only after focus leaves the box.
        _reauthCodeBox.LostFocus += (_, _) =>
        {
            if (ViewModel is { } viewModel)
                viewModel.ReauthCode = _reauthCodeBox.Text;
        };
        _reauthEmailBox.LostFocus += (_, _) =>
        {
            if (ViewModel is { } viewModel)
                viewModel.ReauthEmail = _reauthEmailBox.Text;
        };
        _reauthPasswordBox.PasswordChanged += (_, _) =>
        {
            if (ViewModel is { } viewModel)
                viewModel.ReauthPassword = _reauthPasswordBox.Password;
        };
        _connectUrlBox.LostFocus += (_, _) =>
        {
            if (ViewModel is { } viewModel)
                viewModel.ConnectUrl = _connectUrlBox.Text;
        };
        // A Text property callback fires for changes made in code as well as by typing. When the
        // BusinessName binding writes this box, the same value is therefore written straight back
        // to viewModel.BusinessName.
        _businessNameBox.RegisterPropertyChangedCallback(FormTextBox.TextProperty, (_, _) =>
        {
            if (ViewModel is { } viewModel)
                viewModel.BusinessName = _businessNameBox.Text;
        });
        // Works the same way as the business name box: InstanceName set from the view model is
        // echoed back to it through this callback.
        _instanceNameBox.RegisterPropertyChangedCallback(FormTextBox.TextProperty, (_, _) =>
        {
            if (ViewModel is { } viewModel)
                viewModel.InstanceName = _instanceNameBox.Text;
        });
    }

    /// <summary>
    /// Registers an action under a property name and applies it once straight away, so each control
    /// starts with the current value. If the name is already present, the new action is chained
    /// with +. For example, Bind("X", a) followed by Bind("X", b) stores a+b, and a change to X
    /// then runs a and then b.
    /// </summary>
    private void Bind(string propertyName, Action update)
    {
        if (_viewModelBindings.TryGetValue(propertyName, out var existing))
            _viewModelBindings[propertyName] = existing + update;
        else
            _viewModelBindings[propertyName] = update;
        // Running the action here means a control is filled correctly even if the view model never
        // raises PropertyChanged for that property.
        update();
    }

    /// <summary>
    /// Dispatches a view-model change to the stored refresh actions, on whatever thread raised the
    /// event.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties may have changed, so every stored
        // action runs.
        if (string.IsNullOrEmpty(e.PropertyName))
        {
            foreach (var update in _viewModelBindings.Values)
                update();
            return;
        }

        // Names that were never bound are ignored.
        if (_viewModelBindings.TryGetValue(e.PropertyName, out var handler))
            handler();
    }

    /// <summary>
    /// False maps to Collapsed, so the hidden control takes no layout space.
    /// </summary>
    private static Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
}
