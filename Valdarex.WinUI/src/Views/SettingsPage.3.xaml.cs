/*
 * Code-behind for the settings page, whose XAML declares every tab body collapsed and deferred
 * with x:Load inside the SubPageHost that ViewContent exposes. Its methods read the view model and
 * push plain values into named controls: RenderLicenseTab rebuilds the licence rows and chooses
 * which licence step panels show, and OnShopTypeChanged swaps the report schedule choices by shop
 * type. Both rely on the elements InitializeComponent creates and on ViewModel holding current
 * state when they run.
 */
using Valdarex.Ui.Core.Hardware;
using Valdarex.Ui.Core.Sync;
using Valdarex.Ui.Core.Views;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Settings — see the Core-side doc (SettingsViewModel): this thin code-behind
/// hosts the settings tabs via SubPageHost, fills the license rows and builds
/// the shop-type-specific report schedule options.
/// </summary>
public sealed partial class SettingsPage : ViewModelPage
{
    private static readonly string[] ReportOptionValues =
        { "full", "receipt", "audit", "custom" };

    /// <summary>One <see cref="FormComboBox"/> per Settings key, held so
    /// only the visible tab's list re-sorts on a language switch.</summary>
    private readonly List<FormComboBox> _languagePickers = [];

    public SettingsPage()
    {
        // Creates the named XAML elements that every other method writes to, so it must run before
        // any of them.
        InitializeComponent();
    }

    /// <summary>
    /// The SubPageHost root from the XAML is what the base page treats as its content.
    /// </summary>
    protected override UserControl ViewContent => ContentFrame;

    protected override void OnViewModelChanged()
    {
        // Runs whenever a different view model is attached, so the pagers are rendered again
        // against the new one.
        RenderLogPagers();
    }

    /// <summary>Render the License tab rows from the current model. The delivery
    /// row is platform-only: mobile has no system clock to dispute.</summary>
    private void RenderLicenseTab()
    {
        // Both machine rows show the same LicenseMachineId; the trial-end field passes CopyValue:
        // false while the identity keeps the default.
        LicenseMachineRow.Fields =
        [
            new KeyValueRow.Field(ViewModel.Text("MachineIdentity"), ViewModel.LicenseMachineId),
            new KeyValueRow.Field(ViewModel.Text("FreeTrialEndsLabel"), ViewModel.LicenseTrialEnds, CopyValue: false),
        ];
        LicenseRunModeRow.Action = new KeyValueRow.FieldAction(
            ViewModel.Text("ChangeRunModeButton"), ViewModel.ReopenLicenseStartCommand);

        LicenseAboutRow.Fields =
        [
            new KeyValueRow.Field(ViewModel.Text("VersionLabel"), ViewModel.LicenseVersionDisplay),
            new KeyValueRow.Field(
                ViewModel.Text("MachineIdLabel"),
                ViewModel.LicenseMachineId,
                ViewModel.XTraceCheckVerifiedText),
            new KeyValueRow.Field(ViewModel.Text("LicensedToLabel"), ViewModel.LicenseOwnerDisplay),
            new KeyValueRow.Field(ViewModel.Text("ExpiresLabel"), ViewModel.LicenseExpiryDisplay),
        ];

        // Off Android there are three outcomes: a false clock check shows the behind text, true
        // shows the synced text, and null shows the unknown text with CopyValue off. On Android
        // the row gets no fields at all.
        LicenseDeliveryRow.Fields = OperatingSystem.IsAndroid()
            ? []
            : ViewModel.LicenseDeliveryClockCheck is { } clock
                ? [new KeyValueRow.Field(
                    ViewModel.Text("LicenseDeliveryClockCheckLabel"),
                    ViewModel.Text(clock == false
                        ? "LicenseDeliveryClockCheckBehindValue"
                        : "LicenseDeliveryClockCheckSyncedValue"))]
                : [new KeyValueRow.Field(
                    ViewModel.Text("LicenseDeliveryClockCheckLabel"),
                    ViewModel.Text("LicenseDeliveryClockCheckUnknownValue"),
                    CopyValue: false)];

        // Assigning null removes the recovery button, so this action appears only while
        // IsLicensingRecoveryVisible is true.
        LicenseDeliveryRow.Action = ViewModel.IsLicensingRecoveryVisible
            ? new KeyValueRow.FieldAction(
                ViewModel.Text("LicenseDeliveryRecoveryButton"),
                ViewModel.ShowLicenseDeliveryRecoveryCommand)
            : null;

        // Step visibility: first-run Start, holder recovery (file/serial), or
        // the installation approval. The deactivate action stays
        // reachable whenever a physical copy is still on this machine.
        LicenseStartPanel.Visibility =
            !ViewModel.IsLicensedPersisted ? Visibility.Visible : Visibility.Collapsed;
        LicenseApproveRow.Visibility =
            ViewModel.IsLicensedPersisted && ViewModel.IsLicensingRecoveryVisible
                ? Visibility.Visible : Visibility.Collapsed;
        LicenseApproveRow.Fields =
        [
            new KeyValueRow.Field(
                ViewModel.Text("InstallationLinkCodeLabel"),
                ViewModel.InstallationLinkCode),
        ];
        LicenseApproveRow.Action = new KeyValueRow.FieldAction(
            ViewModel.Text("DeactivateLicenseButton"), ViewModel.DeactivatePersistedCommand);
        // Worked case: an unlicensed install with WantsLicenseEntry true shows both the Start
        // panel and this panel. The approve row inside stays collapsed because it also needs
        // IsLicensedPersisted.
        LicenseApprovePanel.Visibility =
            ViewModel.WantsLicenseEntry
            && (!ViewModel.IsLicensedPersisted || ViewModel.IsLicensingRecoveryVisible)
                ? Visibility.Visible : Visibility.Collapsed;
        LicenseUprootButton.Visibility =
            ViewModel.ShowDeactivatePersistedAction ? Visibility.Visible : Visibility.Collapsed;
        // The caption is reassigned on every render, so it follows ViewModel.Text as of the last
        // call.
        LicenseUprootButton.Content = ViewModel.Text("DeactivateLicenseButton");
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000", Justification = "Disposable objects ownership is transferred to the visual tree.")]
    private void OnShopTypeChanged(object? sender, EventArgs e)
    {
        // Returns before touching any control once IsViewAlive reports false, so a late event
        // writes nothing.
        if (!IsViewAlive()) return;

        const int pvpReportNoDayCompare = 0;
        const int pvpReportTwoDayCompare = 1;
        const int pvpReportAllDayCompare = 3;
        const int eodAuto = 0;
        const int eodTimed = 1;
        const int eodManual = 2;
        const int eodDayTick = 3;

        // Option values are the constants turned into strings, so Bar offers 0, 1 and 3 with no 2,
        // and the rollover choice is 1 in both the rest and publish lists. The chosen value
        // reaches ReportDayCompare through the row's two-way SelectedValue binding.
        var barOption = new[]
        {
            new ReportScheduleOption(pvpReportNoDayCompare.ToString(), ViewModel.Text("ReportNoDayCompare")),
            new ReportScheduleOption(pvpReportTwoDayCompare.ToString(), ViewModel.Text("ReportTwoDayCompare")),
            new ReportScheduleOption(pvpReportAllDayCompare.ToString(), ViewModel.Text("ReportAllDayCompare")),
        };
        var restOption = new[]
        {
            new ReportScheduleOption(eodAuto.ToString(), ViewModel.Text("EodModeOnClose")),
            new ReportScheduleOption(eodTimed.ToString(), ViewModel.Text("EodModeRollover")),
            new ReportScheduleOption(eodManual.ToString(), ViewModel.Text("EodModeManual")),
        };
        var publishOption = new[]
        {
            new ReportScheduleOption(string.Empty, ViewModel.Text("PublishScheduleOff")),
            new ReportScheduleOption(eodTimed.ToString(), ViewModel.Text("EodModeRollover")),
            new ReportScheduleOption(eodDayTick.ToString(), ViewModel.Text("EodModeDayTick")),
        };

        // Matching is exact and case-sensitive: only Bar and Rest get their own lists, and any
        // other value, including null, falls to the publish options.
        switch (ViewModel.ShopType)
        {
            case "Bar":
                ReportScheduleRow.Options = barOption;
                break;
            case "Rest":
                ReportScheduleRow.Options = restOption;
                break;
            default:
                ReportScheduleRow.Options = publishOption;
                break;
        }

        // The backup rows are redrawn on every shop-type change too, after the schedule options
        // are set.
        RenderBackupRows(IsEnglish);
    }
}
