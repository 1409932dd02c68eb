/*
 * Backs the settings screen. InitializeAsync reads each stored setting and normalizes it into the
 * bindable text or flag the view edits. It then copies connection state, loads the icon preview
 * and subscribes to sync status. The option lists are rebuilt on every read, each pairing a
 * serialized value with a localized label. Server commands call the sync service and then
 * RefreshConnection, which copies its state into properties and re-raises every derived gate so
 * command buttons re-evaluate. Protocol text compares the server's reported protocol with one
 * fixed literal.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Catalog;
using Valdarex.Catalog.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Catalog.Entities;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Finance;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Settings;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Each rounding step becomes an option whose value is the serialized step. The zero step is
    /// labelled with the localized "none" text, and every other step shows its serialized text as
    /// the label.
    /// </summary>
    public IReadOnlyList<OutOfStockOption> PriceRoundingOptions
    {
        get
        {
            var list = new List<OutOfStockOption>();
            list.AddRange(PriceRounding.Options.Select(step =>
                new OutOfStockOption(
                    PriceRounding.SerializeStep(step),
                    step == 0m ? loc.Get("Str_Settings_PriceRounding_None") : PriceRounding.SerializeStep(step))));
            // A new list is built on every get, so the labels follow the current localization.
            return list.AsReadOnly();
        }
    }

    /// <summary>
    /// Orders depend on customers: the toggle is editable only while customer use is on. This
    /// matches InitializeAsync, which forces orders off whenever customers are off.
    /// </summary>
    public bool CanChangeUseOrders => PosUseCustomersEnabled;

    /// <summary>
    /// This is a separate gate from CanChangeUseOrders: it reads the release flag, so the switch
    /// can be unavailable even with customers enabled.
    /// </summary>
    public bool CanUseOrdersSwitch => featureService.IsEnabled("orders");
    /// <summary>
    /// The values go through PosStockPolicy.Serialize, the same serializer InitializeAsync applies
    /// to the parsed payload, so the selected mode always matches one of these entries.
    /// </summary>
    public IReadOnlyList<OutOfStockOption> OutOfStockOptions =>
    [
        new OutOfStockOption(PosStockPolicy.Serialize(OutOfStockMode.Sell), loc.Get("Str_Settings_OutOfStock_Sell")),
        new OutOfStockOption(PosStockPolicy.Serialize(OutOfStockMode.Show), loc.Get("Str_Settings_OutOfStock_Show")),
        new OutOfStockOption(PosStockPolicy.Serialize(OutOfStockMode.Hide), loc.Get("Str_Settings_OutOfStock_Hide"))
    ];

    /// <summary>
    /// Auto, Point and Comma are serialized by NumberFormatPreference, the same as
    /// SelectedDecimalSeparator in InitializeAsync, so a stored or missing value lands on one of
    /// these three.
    /// </summary>
    public IReadOnlyList<DecimalSeparatorOption> DecimalSeparatorOptions =>
    [
        new DecimalSeparatorOption(NumberFormatPreference.Serialize(DecimalSeparatorChoice.Auto), loc.Get("Str_Settings_DecimalSeparator_Auto")),
        new DecimalSeparatorOption(NumberFormatPreference.Serialize(DecimalSeparatorChoice.Point), loc.Get("Str_Settings_DecimalSeparator_Point")),
        new DecimalSeparatorOption(NumberFormatPreference.Serialize(DecimalSeparatorChoice.Comma), loc.Get("Str_Settings_DecimalSeparator_Comma"))
    ];

    /// <summary>
    /// These literal keys include the fallback InitializeAsync uses when no formula is stored
    /// ("markup_on_cost"), so the default always matches an entry.
    /// </summary>
    public IReadOnlyList<CostMarginFormulaOption> CostMarginFormulaOptions =>
    [
        new CostMarginFormulaOption("markup_on_cost", loc.Get("Str_Settings_CostMarginFormula_MarkupOnCost")),
        new CostMarginFormulaOption("margin_on_price", loc.Get("Str_Settings_CostMarginFormula_MarginOnPrice"))
    ];

    /// <summary>
    /// InitializeAsync assigns sheet.ComponentUpdate straight to the selection without normalizing
    /// it, so only the values "notify" and "auto" match an entry here.
    /// </summary>
    public IReadOnlyList<CostSheetActivityOption> CostSheetComponentUpdateOptions =>
    [
        new CostSheetActivityOption("notify", loc.Get("Str_Settings_CostSheet_ComponentUpdateNotify")),
        new CostSheetActivityOption("auto", loc.Get("Str_Settings_CostSheet_ComponentUpdateAuto"))
    ];

    /// <summary>
    /// These are the three rounding directions. The selection is produced by
    /// CostSheetDefaults.SerializePriceRounding.
    /// </summary>
    public IReadOnlyList<CostSheetActivityOption> CostSheetPriceRoundingOptions =>
    [
        new CostSheetActivityOption("down", loc.Get("Str_Settings_CostSheet_RoundingDown")),
        new CostSheetActivityOption("nearest", loc.Get("Str_Settings_CostSheet_RoundingNearest")),
        new CostSheetActivityOption("up", loc.Get("Str_Settings_CostSheet_RoundingUp"))
    ];

    /// <summary>The shop's monthly output as currently entered, normalized
    /// to a month when the field is in days (Cost Sheet wire format).
    /// Shared between the Cost Sheet fill tool and the listing's unit-cost
    /// preview so both use the same figure.</summary>
    private decimal? CostSheetMonthlyVolume()
    {
        // Unparsable text and a zero or negative volume both return null, so callers handle one
        // "no usable volume" case. For example, with per-day off an input of 600 comes back as
        // 600, while with per-day on the parsed figure goes through MonthlyFromDaily.
        if (!Valdarex.Ui.Core.Formatting.DecimalInput.TryParse(CostSheetMonthlyVolumeInput, out var shopVolume)
            || shopVolume <= 0m)
        {
            return null;
        }

        return CostSheetVolumeIsPerDay ? Valdarex.Recipes.CostSheetAutoFill.MonthlyFromDaily(shopVolume) : shopVolume;
    }

    /// <summary>
    /// Filled in InitializeAsync from the active signers. The prepared-by and approved-by
    /// selections are looked up by id after filling, so they are instances from this collection.
    /// </summary>
    public ObservableCollection<SigningUser> CostSheetSigners { get; } = new();

    /// <summary>
    /// The values "production" and "services" are meant to match the output of
    /// CostSheetDefaults.SerializeActivity.
    /// </summary>
    public IReadOnlyList<CostSheetActivityOption> CostSheetActivityOptions =>
    [
        new CostSheetActivityOption("production", loc.Get("Str_Settings_CostSheet_ActivityProduction")),
        new CostSheetActivityOption("services", loc.Get("Str_Settings_CostSheet_ActivityServices"))
    ];

    /// <summary>
    /// Available languages.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new LanguageOption("es", loc.Get("Str_Settings_Language_Es")),
        new LanguageOption("en", loc.Get("Str_Settings_Language_En")),
    ];

    /// <summary>
    /// Re-applies the user's effective business icon (uploaded custom
    /// icon, else the seeded default) after DB data changes elsewhere —
    /// e.g. Backup→Restore overwrites the store with the source server's
    /// settings & blobs.
    /// </summary>
    public async Task ReloadBusinessIconAsync() => await LoadBusinessIconAsync();

    /// <summary>
    /// A null PNG leaves the preview null. HasCustomBusinessIcon is derived from the decoded
    /// preview rather than from the bytes, so it is true only when Decode produced an image.
    /// </summary>
    private async Task LoadBusinessIconAsync()
    {
        var png = await businessIcon.GetPngAsync();
        BusinessIconPreview = png is null ? null : imageEncoder.Decode(png, BusinessIconPreviewSize);
        HasCustomBusinessIcon = BusinessIconPreview is not null;
    }

    public bool HasSettingsManage => session.Can("settings.manage");

    public bool HasBackupManage => session.Can("backup.manage");

    /// <summary>
    /// Called by the icon editor with finished bytes. No command CanExecute covers this path, so
    /// the permission check here is the only gate.
    /// </summary>
    public async Task ApplyBusinessIconPngAsync(byte[] png)
    {
        if (!HasSettingsManage)
        {
            return; // gate lives in the VM, not the cropper view
        }

        // The previous error is cleared first, so a success leaves no stale message. On failure
        // the old preview stays and only the error text changes.
        BusinessIconError = string.Empty;
        // The editor already produced exact 24×24/48×48 from the dragged
        // region — store its bytes as-is, no center-crop/resize here.
        if (!await businessIcon.SetPrerenderedPngAsync(png))
        {
            BusinessIconError = loc.Get("Str_Settings_BusinessIcon_Invalid");
            return;
        }

        // Reloading reads the stored icon back through the service, so the preview shows what was
        // actually saved.
        await LoadBusinessIconAsync();
    }

    /// <summary>
    /// Picks a picture and makes it the business icon: cropped to a square, stored and applied to
    /// this computer. A file that cannot be read as an image leaves the icon as it was and shows
    /// the invalid text.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task ChangeBusinessIcon()
    {
        if (!HasSettingsManage)
        {
            return;
        }

        BusinessIconError = string.Empty;
        var path = await filePicker.PickFileToOpenAsync(loc.Get("Str_Settings_BusinessIcon_FileFilter"));
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        bool stored;
        try
        {
            await using var stream = System.IO.File.OpenRead(path);
            stored = await businessIcon.SetFromFileAsync(stream);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            stored = false;
        }

        if (!stored)
        {
            BusinessIconError = loc.Get("Str_Settings_BusinessIcon_Invalid");
            return;
        }

        await LoadBusinessIconAsync();
    }

    /// <summary>
    /// The inner permission check repeats the CanExecute gate, so a direct call without
    /// settings.manage still does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task ResetBusinessIcon()
    {
        if (!HasSettingsManage)
        {
            return;
        }

        BusinessIconError = string.Empty;
        // Server-hosted (Linux) the default 24/48 PNGs are content-addressed
        // blobs owned by the backup/restore channel — drop only the stored
        // key, keep the orphaned blobs exactly where every other device's
        // backup placed them (deferred-cleanup contract).
        if (IsServerHosted)
        {
            await businessIcon.ClearSettingOnlyAsync();
        }
        else
        {
            await businessIcon.ClearAsync();
        }

        // The reload runs after either kind of clear, so the preview shows whatever GetPngAsync
        // now returns, possibly nothing.
        await LoadBusinessIconAsync();
    }

    public string DeviceId => session.DeviceId.ToString();

    /// <summary>
    /// Picks the online or local label purely from IsConnected.
    /// </summary>
    public string AuthModeLabel => loc.Get(IsConnected ? "Str_Settings_AuthMode_Online" : "Str_Settings_AuthMode_Local");

    /// <summary>
    /// Built by concatenation: the status text, a separator, the localized "today at" label, then
    /// LastSyncText, in that order.
    /// </summary>
    public string LastSyncDisplay => SyncStatusText + " · " + loc.Get("Str_Common_TodayAt") + LastSyncText;

    public bool IsLocalMode => !IsConnected;

    public bool HasMultiDeviceLicense => featureService.IsEnabled("multi_device");

    public string LicenseDisplay => loc.Get(HasMultiDeviceLicense ? "Str_Settings_Server_LicenseOk" : "Str_Settings_Server_LicenseMissing");

    /// <summary>
    /// Permission is checked before the license, so a user without settings.manage sees the
    /// permission reason even when the license is also missing. An empty string means nothing
    /// blocks connecting.
    /// </summary>
    public string ConnectBlockedReason => HasSettingsManage
        ? (HasMultiDeviceLicense ? string.Empty : loc.Get("Str_Settings_Server_NeedsLicense"))
        : loc.Get("Str_Settings_Server_NeedsPermission");

    /// <summary>
    /// This is also false while IsConnecting is set, so connect and reauthorize, which share this
    /// gate, cannot start twice at once.
    /// </summary>
    public bool CanConnectNow => HasSettingsManage && HasMultiDeviceLicense && !IsConnecting;
    /// <summary>
    /// Relies on ConnectBlockedReason being empty exactly when nothing blocks connecting.
    /// </summary>
    public bool HasConnectBlockedReason => ConnectBlockedReason.Length > 0;

    /// <summary>
    /// Fills the localized about template with the display version and the same protocol literal
    /// used by the checks below. Server-hosted runs use a different template.
    /// </summary>
    public string AppVersionText => string.Format(CultureInfo.CurrentCulture, loc.Get(IsServerHosted ? "Str_Settings_About_Server" : "Str_Settings_About_App"), AppVersionInfo.Display, "4.8");

    public bool HasServerProtocol => ServerProtocol is not null;
    /// <summary>
    /// There are three cases. No protocol gives empty text. A protocol with a null or empty version
    /// uses the protocol-only template. A protocol with a version uses the template that shows
    /// both.
    /// </summary>
    public string ServerProtocolText => ServerProtocol is null
        ? string.Empty
        : string.IsNullOrEmpty(ServerVersion)
            ? string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Settings_About_ServerProtocol"), ServerProtocol)
            : string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Settings_About_ServerVersion"), ServerVersion, ServerProtocol);

    /// <summary>
    /// True when the server reports a protocol whose text differs ordinally from the literal. It is
    /// also true when the sync service records a required protocol, even if ServerProtocol is still
    /// null.
    /// </summary>
    public bool ProtocolDiffers => (ServerProtocol is not null
                                    && !string.Equals(ServerProtocol, "4.8", StringComparison.Ordinal))
                                   || RequiredProtocol is not null;
    /// <summary>
    /// connection may be null, so this yields null both when there is no sync service and when no
    /// mismatch is recorded.
    /// </summary>
    private string? RequiredProtocol => connection?.ProtocolMismatch?.Required;

    /// <summary>
    /// Empty unless a required protocol is recorded. In that case SyncProtocolNotice builds the
    /// text from the required value and the app's literal.
    /// </summary>
    public string ProtocolNotice => RequiredProtocol is not { } required ? string.Empty
        : Valdarex.Ui.Core.Infrastructure.Sync.SyncProtocolNotice.Describe(
            loc, required, "4.8");
    /// <summary>
    /// Depends on ProtocolNotice being empty exactly when no mismatch is recorded.
    /// </summary>
    public bool HasProtocolNotice => ProtocolNotice.Length > 0;

    /// <summary>Inline "Buscar actualización" shortcut, gated by the real
    /// mismatch direction (only relevant when THIS app is behind).</summary>
    public bool CanSearchUpdate => RequiredProtocol is { } required
        && Valdarex.Ui.Core.Infrastructure.Sync.SyncProtocolNotice.AppNeedsUpdate(
               required, "4.8")
        && CanUpdate;

    /// <summary>
    /// These computed properties have no backing fields, so they are re-raised together whenever
    /// connection state changes. RefreshConnection calls this.
    /// </summary>
    private void RefreshProtocolNotice()
    {
        OnPropertyChanged(nameof(ProtocolNotice));
        OnPropertyChanged(nameof(HasProtocolNotice));
        OnPropertyChanged(nameof(CanSearchUpdate));
        OnPropertyChanged(nameof(ProtocolDiffers));
    }

    /// <summary>
    /// Returns silently when there is no sync service or it is disconnected, leaving the previous
    /// protocol and version untouched.
    /// </summary>
    public async Task RefreshServerInfoAsync()
    {
        if (connection is null || !connection.IsConnected)
        {
            return;
        }

        ServerHealth? info = null;
        // Cancellation propagates to the caller. Any other failure leaves info null, which the UI
        // update below turns into a cleared protocol and version.
        try { info = await connection.ReadServerInfoAsync(); } catch (OperationCanceledException) { throw; } catch { }
        // The assignments run through ui.InvokeAsync because this continues after an await and
        // the properties feed view bindings.
        await ui.InvokeAsync(() =>
        {
            // Empty body (old servers/empty DB) degrades to "Servidor:"
            // without the protocol instead of failing.
            ServerProtocol = string.IsNullOrWhiteSpace(info?.ProtocolVersion) ? null : info!.ProtocolVersion;
            ServerVersion = info?.Version;
        });
    }

    /// <summary>
    /// Switches to the updates tab and starts a check. If Updates is null, only the tab changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearchUpdate))]
    private void SearchUpdate()
    {
        CurrentTab = "actualizaciones";
        Updates?.CheckCommand.Execute(null);
    }

    /// <summary>
    /// Copies the sync service state into the bindable properties. It then raises every property
    /// derived from connection, license or permission and refreshes the CanExecute of the server
    /// commands. InitializeAsync calls it, and so do connect, reauthorize, change address and
    /// disconnect after they finish.
    /// </summary>
    private void RefreshConnection()
    {
        if (connection is null)
        {
            return;
        }

        IsConnected = connection.IsConnected;
        ConnectedServer = connection.ServerUrl ?? string.Empty;
        OrganizationCode = connection.OrganizationCode ?? string.Empty;
        // When the device is disconnected because the stored credential cannot be read, the
        // reauthorization form is offered instead of only the plain connect path.
        if (!IsConnected && connection.CredentialUnreadable)
        {
            OfferReauthorization();
        }

        OnPropertyChanged(nameof(HasMultiDeviceLicense));
        OnPropertyChanged(nameof(LicenseDisplay));
        OnPropertyChanged(nameof(ConnectBlockedReason));
        OnPropertyChanged(nameof(HasConnectBlockedReason));
        OnPropertyChanged(nameof(CanConnectNow));
        ConnectToServerCommand.NotifyCanExecuteChanged();
        // The address-change box is prefilled with the current server only while it is empty, so
        // text already entered is kept.
        if (NewServerUrl.Length == 0)
        {
            NewServerUrl = ConnectedServer;
        }

        OnPropertyChanged(nameof(CanChangeServerNow));
        ChangeServerAddressCommand.NotifyCanExecuteChanged();
        RefreshProtocolNotice();
        SearchUpdateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Requires an existing connection and excludes a change already in flight, so two address
    /// changes cannot overlap.
    /// </summary>
    public bool CanChangeServerNow => HasSettingsManage && IsConnected && connection is not null && !IsChangingServer;

    [RelayCommand(CanExecute = nameof(CanChangeServerNow))]
    private async Task ChangeServerAddress()
    {
        if (connection is null)
        {
            return;
        }

        ConnectionResult = string.Empty;
        // The address is trimmed. Empty text gets the required message, and an address failing
        // IsValidAddress is rejected before any call to the sync service.
        var url = NewServerUrl.Trim();
        if (url.Length == 0)
        {
            ConnectionResult = loc.Get("Str_Install_ServerUrlRequired");
            return;
        }
        if (!Valdarex.Ui.Core.Infrastructure.Sync.ServerConnection.IsValidAddress(url))
        {
            ConnectionResult = loc.Get("Str_Settings_Server_UrlInvalid");
            return;
        }

        // IsChangingServer is reset in finally, so the command re-enables whether
        // ChangeAddressAsync fails, throws or succeeds.
        IsChangingServer = true;
        try
        {
            var outcome = await connection.ChangeAddressAsync(url);
            if (!outcome.Succeeded)
            {
                ConnectionResult = loc.Get(ServerErrorKeys.For(outcome.Error));
                return;
            }

            // RefreshConnection runs before NewServerUrl is assigned, so the box shows the address
            // as stored by the sync service, not the typed text.
            RefreshConnection();
            NewServerUrl = ConnectedServer;
            ConnectionResult = string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Settings_Server_AddressChanged"), ConnectedServer);
            // Not awaited: the server-info refresh runs on its own and marshals its results to the
            // UI itself.
            _ = RefreshServerInfoAsync();
        }
        finally
        {
            IsChangingServer = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanConnectNow))]
    private async Task ConnectToServer()
    {
        if (connection is null)
        {
            return;
        }

        ConnectionResult = string.Empty;
        var url = ConnectUrl.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            ConnectionResult = loc.Get("Str_Install_ServerUrlRequired");
            return;
        }

        IsConnecting = true;
        try
        {
            // The name sent at registration is the stored business name when it is non-blank,
            // otherwise the current user's name.
            var branding = await settingsRepo.GetAsync(session.OrganizationId, "app", "business_name");
            var displayName = !string.IsNullOrWhiteSpace(branding?.Payload) ? branding!.Payload! : session.UserName;
            var outcome = await connection!.RegisterAsync(url, session.OrganizationId, displayName, session.DeviceId);
            if (!outcome.Succeeded)
            {
                ConnectionResult = loc.Get(ServerErrorKeys.For(outcome.Error));
                // Only this error opens the reauthorization form. Every other error just shows its
                // message.
                if (outcome.Error == ServerError.CurrentCredentialRequired)
                {
                    OfferReauthorization();
                }
                return;
            }

            // Success clears the reauthorization flag before refreshing, so the form closes even
            // if an earlier failure had opened it.
            NeedsReauthorization = false;
            RefreshConnection();
            ConnectionResult = string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Settings_Server_Connected"), outcome.OrganizationCode);
            // The first sync starts in the background, and the command finishes without waiting
            // for it.
            connection.StartFirstSyncInBackground();
        }
        finally
        {
            IsConnecting = false;
        }
    }

    // The stored server secret cannot be opened on this device, but the
    // business code still identifies the server-side organization, so the
    // operator can present it with owner credentials and a fresh device id.
    private void OfferReauthorization()
    {
        // A code the operator already typed is kept. Only an empty field is prefilled from the
        // sync service's organization code.
        if (ReauthCode.Length == 0)
        {
            ReauthCode = connection!.OrganizationCode ?? string.Empty;
        }
        NeedsReauthorization = true;
    }

    [RelayCommand(CanExecute = nameof(CanConnectNow))]
    private async Task ReauthorizeDevice()
    {
        ConnectionResult = string.Empty;
        var url = ConnectUrl.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            ConnectionResult = loc.Get("Str_Install_ServerUrlRequired");
            return;
        }

        // Code and email must be non-blank. The password is only checked for length and is passed
        // untrimmed, so a password made only of spaces is accepted.
        if (string.IsNullOrWhiteSpace(ReauthCode) || string.IsNullOrWhiteSpace(ReauthEmail) || ReauthPassword.Length == 0)
        {
            ConnectionResult = loc.Get("Str_Settings_Server_Reauth_Required");
            return;
        }

        IsConnecting = true;
        try
        {
            var outcome = await connection!.ReauthorizeAsync(url, ReauthCode.Trim(), ReauthEmail.Trim(), ReauthPassword, session.DeviceId);
            // The password field is cleared once the call returns, whether or not it succeeded, so
            // a later attempt needs it entered again.
            ReauthPassword = string.Empty;
            if (!outcome.Succeeded)
            {
                ConnectionResult = loc.Get(ServerErrorKeys.For(outcome.Error));
                return;
            }

            NeedsReauthorization = false;
            RefreshConnection();
            ConnectionResult = string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Settings_Server_Connected"), outcome.OrganizationCode);
            connection.StartFirstSyncInBackground();
        }
        finally
        {
            IsConnecting = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private void Disconnect()
    {
        // Disconnect runs first, then the refresh, so IsConnected and every derived gate switch
        // back to local mode.
        connection!.Disconnect();
        RefreshConnection();
        ConnectionResult = loc.Get("Str_Settings_Server_Disconnected");
    }

    [RelayCommand]
    private void CopyOrganizationCode()
    {
        applicationHost.CopyToClipboard(OrganizationCode);
    }

    [RelayCommand]
    private void CopyDeviceId()
    {
        applicationHost.CopyToClipboard(DeviceId);
    }

    /// <summary>
    /// Loads the stored settings one after another, then copies connection state, loads the icon
    /// and subscribes to sync status. Most stored payloads are parsed and re-serialized, so a
    /// missing or odd value still becomes one of the option-list values.
    /// </summary>
    public async Task InitializeAsync()
    {
        var orgId = session.OrganizationId;
        await LoadTicketPrinterAsync();

        if (instances is not null)
        {
            InstanceName = instances.Current.Name;
        }

        var language = await userLanguage.GetAsync(orgId, session.UserId);
        // With no stored language the fallback is "es".
        SelectedLanguage = language ?? "es";

        // User override beats the declared default, which beats the current theme.
        var userTheme = await settingsRepo.GetAsync(orgId, "app", "theme", SettingScope.User, session.UserId);
        SelectedTheme = userTheme?.Payload ?? deviceConfig?.Theme ?? theme.CurrentTheme;

        var businessName = await settingsRepo.GetAsync(orgId, "app", "business_name");
        BusinessName = businessName?.Payload ?? string.Empty;

        var posName = await settingsRepo.GetAsync(orgId, "app", "pos_name");
        PosName = posName?.Payload ?? string.Empty;

        var defaultMargin = await settingsRepo.GetAsync(orgId, "purchasing", "default_margin");
        // Kept as raw text, and "0" is shown when nothing is stored.
        DefaultMarginInput = defaultMargin?.Payload ?? "0";

        var costMarginFormula = await settingsRepo.GetAsync(orgId, "app", "cost_margin_formula");
        SelectedCostMarginFormula = costMarginFormula?.Payload ?? "markup_on_cost";

        var roundingStep = await settingsRepo.GetAsync(orgId, "app", "price_rounding_step");
        // Parsing then serializing turns a missing or unparsable payload into whatever ParseStep
        // returns. It is written in the same form PriceRoundingOptions uses for its values.
        SelectedPriceRoundingStep = PriceRounding.SerializeStep(PriceRounding.ParseStep(roundingStep?.Payload));

        var billDenominations = await settingsRepo.GetAsync(orgId, "app", "bill_denominations");
        // Round-tripping through Parse and ToDisplay means the input shows the normalized list,
        // not the raw stored text.
        BillDenominationsInput = Views.BillCounter.BillDenominations.ToDisplay(
            Views.BillCounter.BillDenominations.Parse(billDenominations?.Payload));

        var pinnedLimit = await settingsRepo.GetAsync(orgId, "app", "pos_pinned_limit");
        PinnedLimitInput = PosGridOrder.ParsePinnedLimit(pinnedLimit?.Payload).ToString(CultureInfo.CurrentCulture);

        var outOfStock = await settingsRepo.GetAsync(orgId, "app", "pos_out_of_stock");
        SelectedOutOfStockMode = PosStockPolicy.Serialize(PosStockPolicy.Parse(outOfStock?.Payload));

        var freeLines = await settingsRepo.GetAsync(orgId, "app", "pos_free_lines");
        PosFreeLinesEnabled = PosLineOptions.Parse(freeLines?.Payload);

        var editLines = await settingsRepo.GetAsync(orgId, "app", "pos_edit_lines");
        PosEditLinesEnabled = PosLineOptions.Parse(editLines?.Payload);

        var useOrdersSetting = await settingsRepo.GetAsync(orgId, "app", "use_orders");
        var useCustomersSetting = await settingsRepo.GetAsync(orgId, "app", "use_customers");
        PosUseCustomersEnabled = PosLineOptions.ParseUseCustomers(useCustomersSetting?.Payload);
        // A stored use_orders value is ignored while customers are off, so PosUseOrdersEnabled is
        // never true unless PosUseCustomersEnabled is.
        PosUseOrdersEnabled = PosUseCustomersEnabled
            && PosLineOptions.ParseUseOrders(useOrdersSetting?.Payload);

        var decimalSeparator = await settingsRepo.GetAsync(orgId, "app", "decimal_separator");
        SelectedDecimalSeparator = NumberFormatPreference.Serialize(NumberFormatPreference.Parse(decimalSeparator?.Payload));

        // Purchases defaults: hidden in single-location shops (no
        // destination choice to default).
        var places = locationRepo is null
            ? new List<Valdarex.Inventory.Entities.Location>()
            : (await locationRepo.GetAllAsync(orgId)).Where(l => l.Active).ToList();
        // "last" is always the first option. The active places follow, each with its id as the
        // value and its name as the label.
        PurchaseDestinationOptions.Clear();
        PurchaseDestinationOptions.Add(new OutOfStockOption("last", loc.Get("Str_Settings_PurchaseDestination_Last")));
        foreach (var place in places)
        {
            PurchaseDestinationOptions.Add(new OutOfStockOption(place.Id.ToString(), place.Name));
        }
        // Besides the place count, this also requires settings.manage.
        HasPurchaseSettings = HasSettingsManage && places.Count >= 2;

        // A saved default pointing at a retired place degrades to Last
        // rather than display a dead selection.
        var defaultId = Valdarex.Ui.Core.Views.Purchases.PurchaseDestination.ParseDefault(
            (await settingsRepo.GetAsync(orgId, "inventory", "purchase_default"))?.Payload);
        // When locationRepo is null the places list is empty, so any saved id fails the check and
        // serializes as null, the same as a retired place.
        SelectedPurchaseDestination = Valdarex.Ui.Core.Views.Purchases.PurchaseDestination.SerializeDefault(
            defaultId is { } id && places.Any(p => p.Id == id) ? id : null);

        // Cost Sheet fill defaults (listing unit-cost calculator).
        var sheet = await Valdarex.Ui.Core.Views.CostSheets.CostSheetDefaults.LoadAsync(settingsRepo, orgId);
        CostSheetActivity = Valdarex.Ui.Core.Views.CostSheets.CostSheetDefaults.SerializeActivity(sheet.Activity);
        // FormatPercent is used for every numeric cost-sheet field, not only percentages. For
        // example, 12.5000 becomes "12.5", and a null value becomes empty text.
        CostSheetVacationPercentInput = FormatPercent(sheet.VacationPercent);
        CostSheetProductionOverheadPercentInput = FormatPercent(sheet.ProductionOverheadPercent);
        CostSheetAdminOverheadPercentInput = FormatPercent(sheet.AdminOverheadPercent);
        CostSheetDistributionOverheadPercentInput = FormatPercent(sheet.DistributionOverheadPercent);
        CostSheetOverheadSalarySharePercentInput = FormatPercent(sheet.OverheadSalarySharePercent);
        CostSheetPayrollTaxPercentInput = FormatPercent(sheet.PayrollTaxPercent);
        CostSheetSalesTaxPercentInput = FormatPercent(sheet.SalesTaxPercent);
        // The stored volume is always the month.
        CostSheetVolumeIsPerDay = false;
        CostSheetMonthlyVolumeInput = FormatPercent(sheet.MonthlyVolume);
        CostSheetPriceRoundingStepInput = FormatPercent(sheet.PriceRoundingStep);
        CostSheetMaxProfitPercentInput = FormatPercent(sheet.MaxProfitPercent);
        CostSheetMaxOverheadProductionInput = FormatPercent(sheet.MaxOverheadPercentProduction);
        CostSheetMaxOverheadServicesInput = FormatPercent(sheet.MaxOverheadPercentServices);
        CostSheetPriceRounding = Valdarex.Ui.Core.Views.CostSheets.CostSheetDefaults.SerializePriceRounding(sheet.PriceRounding);
        CostSheetComponentUpdate = sheet.ComponentUpdate;

        CostSheetSigners.Clear();
        if (signingUsers is not null)
        {
            foreach (var user in await signingUsers.GetActiveAsync())
            {
                CostSheetSigners.Add(user);
            }
        }

        // FirstOrDefault gives null when the saved signer is no longer active or no signer service
        // exists, so that selection stays empty.
        SelectedCostSheetPreparedBy = CostSheetSigners.FirstOrDefault(u => u.Id == sheet.PreparedByUserId);
        SelectedCostSheetApprovedBy = CostSheetSigners.FirstOrDefault(u => u.Id == sheet.ApprovedByUserId);

        RefreshConnection();
        await LoadBusinessIconAsync();
        // The subscription happens only when a status service exists. Later status updates then
        // arrive through OnSyncStatusChanged.
        if (syncService is not null)
        {
            syncService!.StatusChanged += OnSyncStatusChanged;
        }
        SyncStatusText = loc.Get("Str_Sync_Synced");
        // Non-null seed only: the footer text binding evaluates while
        // this async init is still awaiting stores.
        LastSyncText = Valdarex.Ui.Core.Formatting.LocalDay.Now.ToString("HH:mm", CultureInfo.CurrentCulture);

        var baseCurrency = (await currencyRepo.GetAllAsync(orgId, true)).FirstOrDefault(c => c.IsBase);
        // When no currency is marked as base, a fixed literal label is shown instead.
        BaseCurrencyDisplay = baseCurrency is not null ? $"{baseCurrency.Code} — {baseCurrency.Name}" : "CUP — Peso Cubano";

        // DeviceId has no backing field, so it is raised explicitly once initialization finishes.
        OnPropertyChanged(nameof(DeviceId));
    }

    /// <summary>
    /// Formats with up to four decimals and no trailing zeros in the current culture. For example,
    /// 21.50 gives "21.5" under a point culture, and null gives empty text.
    /// </summary>
    private static string FormatPercent(decimal? value)
        => value?.ToString("0.####", CultureInfo.CurrentCulture) ?? string.Empty;
}
