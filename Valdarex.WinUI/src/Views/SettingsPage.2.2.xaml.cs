/*
 * Builds the whole settings page's visual tree in code rather than from markup. Every control is a
 * field created at construction, and InitializeComponent nests those fields into one panel per
 * section. It then places the sections under a header of tab buttons inside a two-row root grid.
 * The backup and roster lists use RowItemsControl, which calls CreateBackupRow or CreateRosterRow
 * for each item and gives the new row that item as its data context, so the row's bindings and
 * button handlers work against that entry.
 */
using System;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace Valdarex.WinUI.Views;

/// <summary>
/// SETTINGS screen: a tab strip over the general, sales, purchases, cost sheets,
/// devices and sync, users, audit, roster, license, backup and updates sections.
/// </summary>
public sealed partial class SettingsPage : ViewModelPage
{
    internal TabStrip TabsStrip = new();
    internal SettingsTabButton GeneralTab = new();
    internal SettingsTabButton PosTab = new();
    internal SettingsTabButton PurchasesTab = new();
    internal SettingsTabButton CostSheetsTab = new();
    internal SettingsTabButton DevicesTab = new();
    internal SettingsTabButton UsersTab = new();
    internal SettingsTabButton AuditTab = new();
    internal SettingsTabButton RosterTab = new();
    internal SettingsTabButton LicenseTab = new();
    internal SettingsTabButton BackupTab = new();
    internal SettingsTabButton UpdatesTab = new();

    internal Grid GeneralSection = new();
    internal Border PosSection = new();
    internal Border PurchasesSection = new();
    internal StackPanel CostSheetsSection = new();
    internal Border DevicesSection = new();
    internal Grid UsersSection = new();
    internal Grid AuditSection = new();
    internal Border RosterCard = new();
    internal Grid LicenseSection = new();
    internal Border BackupSection = new();
    internal Border UpdatesSection = new();

    internal StackPanel InstanceNameBlock = new();
    internal FormTextBox InstanceNameSettingBox = new();
    internal TextBlock InstanceNameErrorText = new();
    internal StackPanel BusinessIconBlock = new();
    internal Image BusinessIconGenericPreview = new();
    internal Image BusinessIconPreviewImage = new();
    internal Button ChangeBusinessIconButton = new();
    internal Button ResetBusinessIconButton = new();
    internal TextBlock BusinessIconErrorText = new();
    internal FormComboBox LanguageCombo = new();
    internal FormComboBox DecimalSeparatorCombo = new();
    internal FormComboBox ThemeCombo = new();
    internal SaveStatusRow SaveButton = new();

    internal FormComboBox OutOfStockCombo = new();
    internal ToggleSwitch PosFreeLinesSwitch = new();
    internal ToggleSwitch PosEditLinesSwitch = new();
    internal ToggleSwitch PosUseCustomersSwitch = new();
    internal StackPanel PosUseOrdersPanel = new();
    internal ToggleSwitch PosUseOrdersSwitch = new();
    internal SaveStatusRow PosSaveButton = new();

    internal FormComboBox PurchaseDestinationCombo = new();
    internal SaveStatusRow PurchasesSaveButton = new();

    internal Border CostMarginFormulaCard = new();
    internal FormComboBox CostMarginFormulaCombo = new();
    internal FormComboBox PriceRoundingCombo = new();
    internal Border CostSheetDefaultsCard = new();
    internal FormComboBox CostSheetActivityCombo = new();
    internal FormErrorBanner CostSheetsErrorBanner = new();
    internal SaveStatusRow CostSheetsSaveButton = new();

    internal KeyValueRow DeviceIdRow = new();
    internal Button CopyDeviceIdButton = new();
    internal FormPasswordBox CurrentPasswordBox = new();
    internal FormPasswordBox NewPasswordBox = new();
    internal FormPasswordBox ConfirmPasswordBox = new();
    internal Grid SyncPills = new();
    internal Border SyncIdlePill = new();
    internal Border SyncBusyPill = new();
    internal KeyValueRow SyncLicenseRow = new();
    internal KeyValueRow OrganizationCodeRow = new();
    internal Button CopyOrganizationCodeButton = new();
    internal StackPanel ServerLocalPanel = new();
    internal FormTextBox ConnectUrlBox = new();
    internal Button ConnectServerButton = new();
    internal TextBlock ConnectBlockedText = new();
    internal StackPanel ServerConnectedPanel = new();
    internal KeyValueRow ServerAddressRow = new();
    internal Button ForceSyncButton = new();
    internal Button VerifyServerButton = new();
    internal ProgressRing VerifyProgress = new();
    internal TextBlock VerifyResultText = new();
    internal ItemsControl VerifyDetailsList = new();
    internal Button DisconnectButton = new();
    internal StackPanel ReauthorizePanel = new();
    internal FormTextBox ReauthCodeBox = new();
    internal FormTextBox ReauthEmailBox = new();
    internal FormPasswordBox ReauthPasswordBox = new();
    internal Button ReauthorizeButton = new();
    internal TextBlock ConnectionResultText = new();

    internal UsersContent UsersContentHost = new();
    internal AuditLogContent AuditContent = new();
    internal LicenseContent LicenseContentHost = new();

    internal StackPanel RosterSection = new();
    internal TextBlock RosterCountText = new();
    /// <summary>
    /// Has no initializer, unlike the other fields, and stays null until InitializeComponent
    /// assigns a RowItemsControl.
    /// </summary>
    internal ItemsControl RosterList;

    internal TextBlock BackupsLocationText = new();
    internal Button CreateBackupButton = new();
    internal Button RestoreFromFileButton = new();
    /// <summary>
    /// Like RosterList, this is assigned in InitializeComponent, where it gets the backup row
    /// factory.
    /// </summary>
    internal ItemsControl BackupList;
    internal Button ExportDiagnosticsButton = new();

    internal TextBlock UpdatesVersionText = new();
    internal FormTextBox UpdatesSourceBox = new();
    internal Button UpdatesBrowseButton = new();
    internal Button UpdatesCheckButton = new();
    internal Button UpdatesInstallButton = new();

    /// <summary>
    /// Field initializers run before this body, so every control already exists when
    /// InitializeComponent wires them together.
    /// </summary>
    public SettingsPage() => InitializeComponent();

    /// <summary>
    /// The two list controls are created first because they are added to RosterSection and the
    /// backup panel further down, and adding them while still null would fail.
    /// </summary>
    private void InitializeComponent()
    {
        BackupList = new RowItemsControl(CreateBackupRow);
        RosterList = new RowItemsControl(CreateRosterRow);

        // General
        InstanceNameBlock.Children.Add(InstanceNameSettingBox);
        InstanceNameBlock.Children.Add(InstanceNameErrorText);
        BusinessIconBlock.Children.Add(new Grid { Children = { BusinessIconGenericPreview, BusinessIconPreviewImage } });
        BusinessIconBlock.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { ChangeBusinessIconButton, ResetBusinessIconButton },
        });
        BusinessIconBlock.Children.Add(BusinessIconErrorText);
        GeneralSection.Children.Add(new StackPanel
        {
            Children = { InstanceNameBlock, BusinessIconBlock, LanguageCombo, DecimalSeparatorCombo, ThemeCombo, SaveButton },
        });

        // Point of sale
        PosUseOrdersPanel.Children.Add(PosUseOrdersSwitch);
        PosSection.Child = new StackPanel
        {
            Children = { OutOfStockCombo, PosFreeLinesSwitch, PosEditLinesSwitch, PosUseCustomersSwitch, PosUseOrdersPanel, PosSaveButton },
        };

        // Purchases
        PurchasesSection.Child = new StackPanel { Children = { PurchaseDestinationCombo, PurchasesSaveButton } };

        // Cost sheets
        CostMarginFormulaCard.Child = new StackPanel { Children = { CostMarginFormulaCombo, PriceRoundingCombo } };
        CostSheetDefaultsCard.Child = CostSheetActivityCombo;
        CostSheetsSection.Children.Add(CostMarginFormulaCard);
        CostSheetsSection.Children.Add(CostSheetDefaultsCard);
        CostSheetsSection.Children.Add(CostSheetsErrorBanner);
        CostSheetsSection.Children.Add(CostSheetsSaveButton);

        // Devices and sync
        SyncPills.Children.Add(SyncIdlePill);
        SyncPills.Children.Add(SyncBusyPill);
        ServerLocalPanel.Children.Add(ConnectUrlBox);
        ServerLocalPanel.Children.Add(ConnectServerButton);
        ServerLocalPanel.Children.Add(ConnectBlockedText);
        ServerConnectedPanel.Children.Add(ServerAddressRow);
        ServerConnectedPanel.Children.Add(ForceSyncButton);
        ServerConnectedPanel.Children.Add(VerifyServerButton);
        ServerConnectedPanel.Children.Add(VerifyProgress);
        ServerConnectedPanel.Children.Add(VerifyResultText);
        ServerConnectedPanel.Children.Add(VerifyDetailsList);
        ServerConnectedPanel.Children.Add(DisconnectButton);
        ReauthorizePanel.Children.Add(ReauthCodeBox);
        ReauthorizePanel.Children.Add(ReauthEmailBox);
        ReauthorizePanel.Children.Add(ReauthPasswordBox);
        ReauthorizePanel.Children.Add(ReauthorizeButton);
        DevicesSection.Child = new StackPanel
        {
            Children =
            {
                DeviceIdRow, CopyDeviceIdButton,
                CurrentPasswordBox, NewPasswordBox, ConfirmPasswordBox,
                SyncPills, SyncLicenseRow, OrganizationCodeRow, CopyOrganizationCodeButton,
                ServerLocalPanel, ServerConnectedPanel, ReauthorizePanel, ConnectionResultText,
            },
        };

        // Users, audit, license
        UsersSection.Children.Add(UsersContentHost);
        AuditSection.Children.Add(AuditContent);
        LicenseSection.Children.Add(LicenseContentHost);

        // Roster
        RosterSection.Children.Add(RosterCountText);
        RosterSection.Children.Add(RosterList);
        RosterCard.Child = RosterSection;

        // Backups
        BackupSection.Child = new StackPanel
        {
            Children = { BackupsLocationText, CreateBackupButton, RestoreFromFileButton, BackupList, ExportDiagnosticsButton },
        };

        // Updates
        UpdatesSection.Child = new StackPanel
        {
            Children = { UpdatesVersionText, UpdatesSourceBox, UpdatesBrowseButton, UpdatesCheckButton, UpdatesInstallButton },
        };

        var header = new StackPanel
        {
            Children =
            {
                TabsStrip,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        GeneralTab, PosTab, PurchasesTab, CostSheetsTab, DevicesTab, UsersTab,
                        AuditTab, RosterTab, LicenseTab, BackupTab, UpdatesTab,
                    },
                },
            },
        };

        var sections = new Grid
        {
            Children =
            {
                GeneralSection, PosSection, PurchasesSection, CostSheetsSection, DevicesSection,
                UsersSection, AuditSection, RosterCard, LicenseSection, BackupSection, UpdatesSection,
            },
        };
        var body = new ScrollViewer { Content = sections };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(header);
        root.Children.Add(body);
        Grid.SetRow(body, 1);

        Content = root;
    }

    /// <summary>One backup entry: when it was taken, its kind, its size and a restore button.</summary>
    private FrameworkElement CreateBackupRow()
    {
        // Column 0 is a star column that takes the leftover width, and columns 1 to 3 size to
        // their content. The time text stretches while the kind, size and restore button stay
        // compact on the right.
        var row = new Grid();
        for (var i = 0; i < 4; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
            });
        }

        // Each path is a BackupRow property name, resolved against the row's DataContext that
        // RowItemsControl sets. Using nameof keeps the paths in step if those properties are
        // renamed.
        var whenText = BoundText(nameof(BackupRow.When));
        var kindText = BoundText(nameof(BackupRow.Kind));
        var sizeText = BoundText(nameof(BackupRow.Size));
        var restoreButton = new Button();
        // Every row's button shares one handler, and the row's data context is the backup item the
        // row was built for.
        restoreButton.Click += OnRestoreBackupClick;

        row.Children.Add(whenText);
        row.Children.Add(kindText);
        row.Children.Add(sizeText);
        row.Children.Add(restoreButton);
        // The time text is given no column, so it stays in column 0 by default.
        Grid.SetColumn(kindText, 1);
        Grid.SetColumn(sizeText, 2);
        Grid.SetColumn(restoreButton, 3);
        return row;
    }

    /// <summary>One roster device with its revoke button.</summary>
    private FrameworkElement CreateRosterRow()
    {
        // A roster row holds only the revoke button and has no bound text of its own.
        var revokeButton = new Button();
        revokeButton.Click += OnRevokeRosterDevice;
        return new Grid { Children = { revokeButton } };
    }

    private static TextBlock BoundText(string path)
    {
        var text = new TextBlock();
        // A Binding with only a Path and no Source reads from the element's DataContext, which
        // this TextBlock inherits from its row.
        text.SetBinding(TextBlock.TextProperty, new Binding { Path = new PropertyPath(path) });
        return text;
    }

    /// <summary>Items control that builds each item's row in code and hands it the item as data context.</summary>
    private sealed class RowItemsControl : ItemsControl
    {
        /// <summary>
        /// Called once each time a container is prepared, so each item gets a newly built row.
        /// </summary>
        private readonly Func<FrameworkElement> createRow;

        public RowItemsControl(Func<FrameworkElement> createRow) => this.createRow = createRow;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            // The base preparation runs first, and the presenter's content is replaced afterwards
            // with the code-built row.
            base.PrepareContainerForItemOverride(element, item);
            // Containers that are not a ContentPresenter keep only what the base preparation gave
            // them.
            if (element is ContentPresenter presenter)
            {
                var row = createRow();
                // The item is set on the row itself, so BoundText bindings and the child elements
                // below inherit it.
                row.DataContext = item;
                presenter.Content = row;
            }
        }
    }
}
