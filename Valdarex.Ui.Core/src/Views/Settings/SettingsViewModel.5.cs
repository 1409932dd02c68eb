/*
 * Drives the settings screen by switching the current tab, changing or resetting the business
 * logo, connecting to or disconnecting from a sync server, re-authorizing the device, copying
 * identifiers, saving the ticket printer and converting cost-sheet volume figures. Changing the
 * current tab string refreshes every tab flag bound to it and loads the data that tab needs.
 * Connecting runs in two stages: an optional probe of the key against the server's verify
 * endpoint, then saving the sync config and logging in. The busy flags IsConnecting and
 * IsChangingServer re-raise CanExecute for the commands tied to them. Failures end up as localized
 * text in ApiKeyError, SaveConfirmation or the app-wide StatusMessage, and audit write failures
 * are caught so they never undo an action that already succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using BCrypt.Net;
using Valdarex.Ui.Core.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Security;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Log;
using Valdarex.Ui.Core.Services.PriceUpdate;
using Valdarex.Ui.Core.Services.Branding;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Services.System;
using Valdarex.Ui.Core.Data.Repositories.System;
using Valdarex.Ui.Core.Domain;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Valdarex.Ui.Core.Navigation;
using Valdarex.Ui.Core.Errors;
using Valdarex.Ui.Core.Services.Licensing;
using Valdarex.Ui.Core.Theme;

namespace Valdarex.Ui.Core.Views.Settings;

/// <summary>
/// ViewModel de pantalla Configuración. Multi-tab, con permisos configurables
/// y acciones administrativas.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    // ---- Tabs ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneralTab))]
    [NotifyPropertyChangedFor(nameof(IsPosTab))]
    [NotifyPropertyChangedFor(nameof(IsFichasTab))]
    [NotifyPropertyChangedFor(nameof(IsComprasTab))]
    [NotifyPropertyChangedFor(nameof(IsDispositivosTab))]
    [NotifyPropertyChangedFor(nameof(ShowTicketPrinterCard))]
    [NotifyPropertyChangedFor(nameof(IsUsuariosTab))]
    [NotifyPropertyChangedFor(nameof(IsAuditoriaTab))]
    [NotifyPropertyChangedFor(nameof(IsLicenciaTab))]
    [NotifyPropertyChangedFor(nameof(IsRespaldoTab))]
    [NotifyPropertyChangedFor(nameof(IsActualizacionesTab))]
    [NotifyPropertyChangedFor(nameof(IsEquiposTab))]
    private string _currentTab = "general";

    /// <summary>Carga los datos que necesita la pestaña recién seleccionada.</summary>
    partial void OnCurrentTabChanged(string value)
    {
        // The checks are independent ifs rather than a switch, but only one can match a given
        // value; tabs not listed here load nothing when selected.
        if (value == "respaldo")
            LoadBackups();
        // Updates may be null here, so the refresh is skipped rather than throwing.
        if (value == "actualizaciones")
            Updates?.Refresh();
        // The returned task is not awaited, so the tab switch does not wait for the server round
        // trip.
        if (value == "dispositivos")
            RefreshServerInfoAsync();
    }

    // ---- General ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInstanceNameError))]
    private string _instanceNameError = string.Empty;

    /// <summary>
    /// Starts disabled; the change handler below ties the orders option to this flag.
    /// </summary>
    [ObservableProperty] private bool _posUseCustomersEnabled = false;

    /// <summary>Sin clientes no hay pedidos: al desactivar clientes se desactivan también los pedidos.</summary>
    partial void OnPosUseCustomersEnabledChanged(bool value)
    {
        // Only the off direction cascades, so turning customers back on leaves orders off until it
        // is enabled separately.
        if (!value)
            PosUseOrdersEnabled = false;
    }

    // ---- CostSheetVolumeIsPerDay --------------------------------------------

    /// <summary>
    /// Cuando true, el campo de volumen muestra y acepta ventas/día. Cuando false,
    /// muestra y acepta ventas/mes. La conversión se hace al cargar y al guardar.
    /// </summary>
    [ObservableProperty]
    private bool _costSheetVolumeIsPerDay;

    /// <summary>Cuando cambia el toggle, re-parsea el texto actual y guarda el valor convertido.</summary>
    partial void OnCostSheetVolumeIsPerDayChanged(bool value)
    {
        // Unparseable or empty text leaves the field as it is; only the unit flag changes.
        if (!Formatting.DecimalInput.TryParse(CostSheetMonthlyVolumeInput, out var currentMonthly))
            return;
        // El texto actual está en la unidad del toggle anterior; convertimos al valor mensual y luego
        // reformateamos para la nueva unidad.
        var newMonthlyValue = value
            ? currentMonthly / 30m               // cambió a day: el texto vivo era mes
            : currentMonthly * 30m;              // cambió a month: el texto vivo era día
        // Rounding to four decimals keeps conversions short; for example, "90" per month turns
        // into 90 / 30 = 3 per day, and switching back gives 3 * 30 = 90.
        CostSheetMonthlyVolumeInput = FormatPercent(Math.Round(newMonthlyValue, 4));
    }

    // ?? Sync / Conexión al servidor ??????????????????????????????????????????

    /// <summary>Texto descriptivo del estado de sincronización en Settings.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastSyncDisplay))]
    private string _syncStatusText = string.Empty;

    /// <summary>Fecha/hora de la última sincronización exitosa.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastSyncDisplay))]
    private string _lastSyncText = string.Empty;

    /// <summary>True cuando está conectado al servidor remoto.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocalMode))]
    [NotifyPropertyChangedFor(nameof(AuthModeLabel))]
    private bool _isConnected;

    /// <summary>True mientras el usuario esta probando/guardando la conexion al servidor.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnectNow))]
    [NotifyCanExecuteChangedFor(nameof(ConnectToServerCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReauthorizeDeviceCommand))]
    private bool _isConnecting;

    /// <summary>Protocolo semver del server (lo publica la app desktop al startup).
    /// Vacio si nunca se logro reportar (server offline al arranque o release viejo).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasServerProtocol))]
    [NotifyPropertyChangedFor(nameof(ServerProtocolText))]
    [NotifyPropertyChangedFor(nameof(ProtocolDiffers))]
    private string _serverProtocol = string.Empty;

    /// <summary>Version semver del server (mismo origen que <see cref="ServerProtocol"/>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerProtocolText))]
    private string _serverVersion = string.Empty;

    // ?? Impresora de Tickets ?????????????????????????????????????????????????

    /// <summary>Opción actualmente seleccionada.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTicketPrinterOption))]
    [NotifyPropertyChangedFor(nameof(HasTicketPrinter))]
    private string _selectedTicketPrinter = string.Empty;

    /// <summary>True mientras se verifica la conexión con el servidor.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanVerifyNow))]
    [NotifyCanExecuteChangedFor(nameof(VerifyWithServerCommand))]
    private bool _isVerifying;

    /// <summary>Resultado de la última verificación: vacío, mensaje de éxito o lista de errores separada por saltos de línea.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVerifyResult))]
    private string _verifyResult = string.Empty;

    /// <summary>Resultado detallado: lista de entradas con formato "emoji nombre: count/expected" para cada tabla sincronizable.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVerifyDetails))]
    private IReadOnlyList<string> _verifyDetails = Array.Empty<string>();

    /// <summary>True mientras se cambia de servidor (logout, borrar datos, reconfigurar).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeServerNow))]
    [NotifyCanExecuteChangedFor(nameof(ChangeServerAddressCommand))]
    private bool _isChangingServer;

    /// <summary>Guarda la impresora elegida, salvo mientras se carga la configuración.</summary>
    partial void OnSelectedTicketPrinterChanged(string value)
    {
        // The load flag blocks saving while the stored value is being applied on load, and the
        // save is also skipped when ticketPrinterSetting is null.
        if (_loadingTicketPrinter || ticketPrinterSetting == null)
            return;

        // Clears any earlier status so a stale message is not shown next to the new choice.
        TicketPrinterStatus = string.Empty;
        // The pending save task is kept in TicketPrinterSaved instead of being awaited here.
        TicketPrinterSaved = ticketPrinterSetting.SaveAsync(value);
    }

    /// <summary>
    /// Returns null when the figure is acceptable and a localized message otherwise; label is a
    /// resource key, and max is formatted with up to two decimals in the given culture.
    /// </summary>
    private string? ValidateCostSheetRange(string label, string text, decimal max, System.Globalization.CultureInfo culture)
    {
        // An empty field counts as valid, so optional figures can stay blank.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Both bounds are inclusive; with max 100, "100" passes while "-1", "150" and "abc" all
        // produce the range message.
        if (!Formatting.DecimalInput.TryParse(text, out var v) || v < 0m || v > max)
            return string.Format(culture, loc.Get("Str_Settings_CostSheet_ErrorRange"), loc.Get(label), max.ToString("0.##", culture));
        return null;
    }

    // ---- Acciones ----

    [RelayCommand] private void SetTab(string tab) => CurrentTab = tab;

    // ---- Logo del negocio ---------------------------------------------------

    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task ChangeBusinessIcon()
    {
        // A single catch covers picking, copying and cache invalidation, so any failure ends as
        // one error toast and one log warning.
        try
        {
            var picker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker();
            // The picker needs the main window handle before it is shown.
            var hwnd = (IntPtr)WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            picker.ViewMode = Microsoft.Windows.Storage.Pickers.PickerViewMode.Thumbnail;
            picker.SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.PicturesLibrary;
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".bmp");
            picker.FileTypeFilter.Add(".ico");
            picker.FileTypeFilter.Add(".gif");
            picker.FileTypeFilter.Add(".webp");

            // A null file means the user cancelled, so nothing is touched.
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            var sourcePath = file.Path;
            // The new file keeps the chosen file's extension, so a .jpg source is stored as
            // FileName + ".jpg".
            var extension = System.IO.Path.GetExtension(sourcePath) ?? ".png";
            // The logo folder lives under the database directory.
            var logoDir = System.IO.Path.Combine(
                Valdarex.Ui.Core.Services.Persistence.ApplicationDataRoot.DatabaseDirectory,
                Valdarex.Ui.Core.Services.Branding.BusinessIconService.FolderName);
            var destPath = System.IO.Path.Combine(
                logoDir,
                Valdarex.Ui.Core.Services.Branding.BusinessIconService.FileName + extension);

            // Limpiar logos antiguos con otra extensión.
            if (System.IO.Directory.Exists(logoDir))
            {
                // Every file named FileName with any extension is removed first, so an older logo
                // with a different extension cannot remain beside the new one; a file that cannot
                // be deleted is skipped.
                foreach (var old in System.IO.Directory.GetFiles(logoDir, Valdarex.Ui.Core.Services.Branding.BusinessIconService.FileName + ".*"))
                {
                    try { System.IO.File.Delete(old); } catch { }
                }
            }

            // The folder is created only after the cleanup, and CreateDirectory does nothing if
            // the folder already exists.
            System.IO.Directory.CreateDirectory(logoDir);
            await using var src = System.IO.File.OpenRead(sourcePath);
            // File.Create overwrites any file still left at the destination path.
            await using var dst = System.IO.File.Create(destPath);
            await src.CopyToAsync(dst);

            // Clears the icon service's cache so the new file is used instead of the old image.
            Valdarex.Ui.Core.Services.Branding.BusinessIconService.Instance.InvalidateCache();

            // Auditoría accionable por tipo de logo, para diagnosticar el flujo.
            try
            {
                var detail = $"type=business;from={sourcePath};ext={extension}";
                // An empty business name is serialized as null instead of an empty string.
                var notif = System.Text.Json.JsonSerializer.Serialize(new
                {
                    change_types = new[] { "business" },
                    business_account_name = string.IsNullOrEmpty(BusinessName) ? null : BusinessName,
                });
                // Sits inside its own try so an audit failure does not turn a logo that was
                // already copied into an error message.
                await Audit.AuditLogHelper.LogWithChangesAsync(
                    "business_logo.updated",
                    nameof(AppSettings),
                    null,
                    detail,
                    notificationJson: notif);
            }
            catch { }

            // The confirmation is set only after the copy and the cache invalidation have
            // finished.
            SaveConfirmation = $"✅ Logo negocio actualizado";
        }
        catch (Exception ex)
        {
            var msg = ErrorFormatter.Friendly(ex);
            var errorMsg = $"Error al cambiar icono de tienda/negocio: {msg}";
            StatusMessage.Instance.Error(errorMsg);
            // Logging is wrapped in its own try so a logging failure cannot throw out of the error
            // handler.
            try { Services.Log.LogService.Instance.Warning("SettingsViewModel", errorMsg); } catch { }
        }
    }

    /// <summary>
    /// Same permission gate as the change command; it resets the logo and records how many files
    /// the icon service reports as removed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task ResetBusinessIcon()
    {
        try
        {
            // The count of removed files goes into the audit detail, for example
            // "type=business;removed=2".
            var removed = Valdarex.Ui.Core.Services.Branding.BusinessIconService.Instance.ResetToDefault();
            var notif = System.Text.Json.JsonSerializer.Serialize(new
            {
                change_types = new[] { "business" },
                business_account_name = string.IsNullOrEmpty(BusinessName) ? null : BusinessName,
            });
            // As in the change command, an audit failure is caught here so it does not turn a
            // reset that already happened into an error toast.
            try
            {
                await Audit.AuditLogHelper.LogWithChangesAsync(
                    "business_logo.reset",
                    nameof(AppSettings),
                    null,
                    $"type=business;removed={removed.Count}",
                    notificationJson: notif);
            }
            catch { }
            SaveConfirmation = "✅ Logo negocio restablecido a logo por defecto";
        }
        catch (Exception ex)
        {
            var msg = ErrorFormatter.Friendly(ex);
            var errorMsg = $"Error al cambiar icono de tienda/negocio: {msg}";
            StatusMessage.Instance.Error(errorMsg);
            try { Services.Log.LogService.Instance.Warning("SettingsViewModel", errorMsg); } catch { }
        }
    }

    /// <summary>
    /// Opens the updates tab on its search view and starts a check only when none has produced a
    /// result yet.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearchUpdate))]
    private void SearchUpdate()
    {
        // Setting the tab first runs the tab-change handler, which refreshes Updates before the
        // search view is opened.
        CurrentTab = "actualizaciones";
        Updates.NavigateToSearch();

        // The check runs without being awaited, and only when the last check left no error and no
        // latest info, so an existing result or error is kept on screen.
        if (!Updates.HasError && Updates.LatestInfo is null)
            _ = Updates.CheckForUpdatesCommand.ExecuteAsync(null);
    }


    /// <summary>
    /// Logs the user out and clears the sync fields so a different server can be entered;
    /// IsChangingServer re-raises the command's CanExecute while it runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangeServerNow))]
    private async Task ChangeServerAddress()
    {
        // The finally block always resets this flag, even when the steps below throw.
        IsChangingServer = true;
        try
        {
            // 1. Invalidar la sesion local: borrar el login cacheado y el flag Desktop.
            // Asi la proxima vez que abran la app va al login (con server pero sin sesion activa).
            var auth = Valdarex.Ui.Core.Auth.AuthContext.Instance;
            // Usar el método centralizado: limpia login cache, sesión, ambos flags de desktop,
            // clave BCrypt y emite SessionInvalidated para que SettingsViewModel liste el alert.
            auth.Logout();
            // Rehidratar lo que se pudo haber borrado en otra rama y forzar re-render del shell.
            auth.RequestUiRefresh();

            // 2. Volver al estado sin server (modo local).
            SyncStatusText = loc.Get("Str_Settings_Sync_Configuring");
            // Marking the screen disconnected and blanking the inputs and verify results puts it
            // back in the state used before a server is entered.
            IsConnected = false;
            ServerConfigInput = string.Empty;
            SyncApiKeyInput = string.Empty;
            ApiKeyError = string.Empty;
            VerifyResult = string.Empty;
            VerifyDetails = Array.Empty<string>();

            // 3. Listar el evento al panel de conexión.
            _sessionAlerts.Warning(loc.Get("Str_Settings_Session_Change_Title"), loc.Get("Str_Settings_Session_Change_Msg"));

            StatusMessage.Instance.Success(loc.Get("Str_Settings_Server_Change_Success"));
        }
        catch (Exception ex)
        {
            // Any failure in the steps above ends up only in the sync status text.
            SyncStatusText = loc.GetFormat("Str_Settings_Server_Change_Prepare_Fail", ErrorFormatter.Friendly(ex));
        }
        finally
        {
            IsChangingServer = false;
        }
    }

    /// <summary>
    /// Validates the input, optionally probes the key, then saves the config and logs in; each
    /// failure is mapped to one localized message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConnectNow))]
    private async Task ConnectToServer()
    {
        var validationError = ValidateServerConfig();
        // A validation failure only sets ApiKeyError; IsConnecting is not set yet, so nothing
        // needs to be reset.
        if (!string.IsNullOrWhiteSpace(validationError)) { ApiKeyError = validationError; return; }

        IsConnecting = true;
        ApiKeyError = string.Empty;
        SaveConfirmation = loc.Get("Str_Settings_Sync_Testing");

        var testUrl = ServerConfigInput.Trim();
        var testKey = SyncApiKeyInput.Trim();
        // The probe runs only when both inputs meet the minimum lengths and the URL is a config
        // URL; otherwise the code goes straight to saving and login.
        var testReady = testUrl.Length >= MinServerUrlLength
            && testKey.Length >= MinApiKeyLength
            && Valdarex.Ui.Core.Services.System.SyncServerProbe.IsConfigUrl(testUrl);

        if (testReady)
        {
            try
            {
                // The probe uses a handler from the shared factory, and the using on the client
                // disposes it when this block ends.
                var handler = Valdarex.Account.Api.Infrastructure.ApiHttpClientFactory.CreateHandler();
                var isOid = Valdarex.Ui.Core.Services.System.SyncServerProbe.IsOrganizationId(testKey);
                // URL de sonda distinta según el formato de la clave: el server enruta /api/key/*
                // a autenticación z5-key y /api/oid/* a autenticación z5-oid (verify-connection-key
                // NO acepta el GUID de organización).
                var probeUrl = Valdarex.Ui.Core.Services.System.SyncServerProbe.BuildVerifyUrl(testUrl, testKey);

                using var http = new System.Net.Http.HttpClient(handler);
                var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, probeUrl);
                // The key travels in the connect header instead of the body;
                // TryAddWithoutValidation skips header value checks.
                req.Headers.TryAddWithoutValidation(Valdarex.Ui.Core.Services.System.HttpInventorySyncService.ConnectHeader, testKey);

                var resp = await http.SendAsync(req);
                if (resp.IsSuccessStatusCode)
                {
                    // Parsear respuesta JSON ({"valid":true}) para confirmar autenticación real.
                    var body = await resp.Content.ReadAsStringAsync();
                    // A 2xx status alone is not accepted; the body must contain a true "valid"
                    // field, written with or without a space after the colon.
                    var isValid = body.Contains("\"valid\":true")
                               || body.Contains("\"valid\": true");

                    if (isValid)
                    {
                        // IP VERDE: el servidor autenticó esta organización.
                        SaveConfirmation = loc.Get("Str_Settings_Sync_ConnOk");
                        StatusMessage.Instance.Success(loc.Get("Str_Settings_Sync_Connected"));
                    }
                    else
                    {
                        // These early returns come before the try/finally below, so IsConnecting
                        // has to be reset by hand here and in each other probe exit.
                        ApiKeyError = loc.Get("Str_Settings_Sync_InvalidKey");
                        SaveConfirmation = string.Empty;
                        IsConnecting = false;
                        return;
                    }
                }
                else
                {
                    // A non-success status is shown as an invalid key, whatever the status code
                    // was.
                    ApiKeyError = loc.Get("Str_Settings_Sync_InvalidKey");
                    SaveConfirmation = string.Empty;
                    IsConnecting = false;
                    return;
                }
            }
            catch (System.Exception ex)
            {
                // Network errors and exceptions thrown while reading the body stop the connect
                // before any config is written.
                ApiKeyError = loc.GetFormat("Str_Settings_Sync_ConnFail", ErrorFormatter.Friendly(ex));
                SaveConfirmation = string.Empty;
                IsConnecting = false;
                return;
            }
        }

        try
        {
            var auth = Valdarex.Ui.Core.Auth.AuthContext.Instance;

            // The URL is parsed again from the raw input, and the organization id is taken from
            // the URL only in the organization-id format.
            var (url, isOid) = ValidateConfigInput(ServerConfigInput);
            var orgId = isOid ? ExtractOrgIdFromUrl(url) : null;
            var apiKey = SyncApiKeyInput.Trim();

            // Guardar configuracion de sync.
            var writeSyncConfig = auth.IsLoggedIn
                ? auth.TryGetPermissions(out var syncPerms) && syncPerms!.Contains(Valdarex.Ui.Core.Security.Permissions.SystemSyncManage)
                : auth.HasPermission(Valdarex.Ui.Core.Security.Permissions.SyncConfigManage);
            // When logged in, the config is written only if SystemSyncManage is in the permission
            // set; otherwise the check uses SyncConfigManage. Without permission the write is
            // skipped but the later steps still run.
            if (writeSyncConfig)
            {
                await _syncService.WriteConfigAsync(url, isOid, orgId, apiKey);
            }

            // Sin usuario activo no podemos hacer login: la conexión queda pendiente.
            if (!auth.IsLoggedIn)
            {
                // With no logged-in user the saved config waits for the next login; the return
                // still runs the finally below, which shows the local status because IsConnected
                // was not set.
                _sessionAlerts.Info(loc.Get("Str_Settings_Connect_Pending_Login_Title"), loc.Get("Str_Settings_Connect_Pending_Login_Msg"));
                SaveConfirmation = loc.Get("Str_Settings_Connect_Pending_Login_Toast");
                StatusMessage.Instance.Info(loc.Get("Str_Settings_Connect_Pending_Login_Toast"));
                return;
            }

            // Errors from this login surface as coded exception messages and are handled in the
            // catch below.
            var (_, role) = await _syncService.LoginToServerAsync(_userIdActual, isOid, orgId, apiKey);
            // The role falls back from the server's answer to the current user's role and then to
            // the previous value, so it is never replaced by null.
            _currentUserRole = role ?? auth.CurrentUser?.Role ?? _currentUserRole;
            auth.SetDesktopMode(true);

            // IsConnected becomes true only after the server login succeeded.
            IsConnected = true;
            _sessionAlerts.Info(loc.Get("Str_Settings_Session_Sync_Title"), loc.Get("Str_Settings_Session_Sync_Msg"));
            try
            {
                // An audit failure is logged as a warning and does not undo the connection.
                await Valdarex.Ui.Core.Audit.AuditLogHelper.LogWithChangesAsync(
                        "system.sync.connect.success",
                        nameof(AppSettings), null,
                        $"serverUrl={url}, userID={_userIdActual ?? "unknown"}");
            }
            catch (Exception ex) { try { Valdarex.Ui.Core.Services.Log.LogService.Instance.Warning("SettingsViewModel", $"AUDIT FAIL ConnectedServer: {ex}"); } catch { } }
            StatusMessage.Instance.Success(loc.Get("Str_Settings_Sync_Connected"));
            // Commands that depend on connection state are re-evaluated before backups and server
            // status reload.
            RaiseCommandStates();

            LoadBackups();
            // The refresh method is called in a form that does not throw back here.
            RefreshServerStatusAfterChangeSafe();
        }
        catch (System.Exception ex)
        {
            // Limpiar sesión de login remoto del token anterior para no dejar remnantes.
            Valdarex.Ui.Core.Auth.AuthContext.Instance.SetApiCredentials("", "");

            // A null message is treated as empty so the prefix checks below cannot throw.
            var raw = ex.Message ?? "";

            // Códigos fiables emitidos por HttpInventorySyncService:
            // HTTP:<code>, NET:<mensaje>, PARSE:<mensaje>, TIMEOUT:<mensaje>
            // Son locales a esta app, no dependen de textos de terceros.
            bool isHttpAuth = raw == "HTTP:401";        // unauthorized = credenciales incorrectas
            bool isHttpForbidden = raw == "HTTP:403";      // forbidden = sin permisos
            bool isNetworkError = raw.StartsWith("NET:", System.StringComparison.Ordinal);
            bool isTimeout = raw.StartsWith("TIMEOUT:", System.StringComparison.Ordinal);
            bool isInvalidResponse = raw.StartsWith("PARSE:", System.StringComparison.Ordinal);
            // Matches any HTTP code, so it is tested only after the specific 401 and 403 cases.
            bool isOtherHttp = raw.StartsWith("HTTP:", System.StringComparison.Ordinal);

            // For example, "HTTP:401" shows the credentials message, while "HTTP:500" falls to the
            // generic HTTP branch with the code "500".
            if (isHttpAuth)
            {
                ApiKeyError = loc.Get("Str_Settings_Login_CredError");
                StatusMessage.Instance.Error(loc.Get("Str_Settings_Login_CredError"));
            }
            else if (isHttpForbidden)
            {
                ApiKeyError = loc.Get("Str_Settings_Login_NoAccess");
                StatusMessage.Instance.Error(loc.Get("Str_Settings_Login_NoAccess"));
            }
            else if (isNetworkError || isTimeout)
            {
                // Network errors and timeouts share a single "cannot reach" message.
                ApiKeyError = loc.Get("Str_Settings_Sync_NoReach");
                StatusMessage.Instance.Error(loc.Get("Str_Settings_Sync_NoReach"));
            }
            else if (isInvalidResponse)
            {
                ApiKeyError = loc.Get("Str_Settings_Sync_RespErr");
                StatusMessage.Instance.Error(loc.Get("Str_Settings_Sync_RespErr"));
            }
            else if (isOtherHttp)
            {
                // Everything after the "HTTP:" prefix is passed into the localized server-error
                // text as the code.
                var code = raw.Substring("HTTP:".Length);
                var msg = loc.GetFormat("Str_Settings_Login_ServerErr", code);
                ApiKeyError = msg;
                StatusMessage.Instance.Error(msg);
            }
            else
            {
                // Fallback: mensaje técnico sanitizado (nunca textos crudos en inglés).
                ApiKeyError = raw.Length > 120 ? ErrorFormatter.Friendly(ex) : raw;
                // Messages longer than 120 characters are replaced by the friendly formatter's
                // text; shorter ones are shown as they are.
                StatusMessage.Instance.Error(ApiKeyError ?? loc.Get("Str_Settings_Connect_GenericErr"));
            }
            try
            {
                // The raw error is truncated to 200 characters for the audit detail.
                await Valdarex.Ui.Core.Audit.AuditLogHelper.LogWithChangesAsync(
                        "system.sync.connect.failed",
                        nameof(AppSettings), null,
                        $"error={raw.Truncate(200)}");
            }
            catch (Exception auditEx) { try { Valdarex.Ui.Core.Services.Log.LogService.Instance.Warning("SettingsViewModel", $"AUDIT FAIL ConnectFailed: {auditEx}"); } catch { } }
        }
        finally
        {
            IsConnecting = false;
            // Runs after every path through the try, so the status always matches IsConnected,
            // including the pending-login return.
            SyncStatusText = IsConnected ? loc.Get("Str_Settings_Sync_Connected") : loc.Get("Str_Settings_Local");
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Asks the sync service to re-authorize this device and shares the IsConnecting busy flag with
    /// the connect command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConnectNow))]
    private async Task ReauthorizeDevice()
    {
        IsConnecting = true;
        try
        {
            var (success, message) = await _syncService.ReauthorizeDeviceAsync();
            // Only success marks the screen connected; a failure leaves IsConnected as it was and
            // shows the service's message as a key error.
            if (success)
            {
                IsConnected = true;
                SyncStatusText = message;
                StatusMessage.Instance.Success(message);
            }
            else
            {
                ApiKeyError = message;
            }
        }
        catch (Exception ex)
        {
            ApiKeyError = loc.GetFormat("Str_Settings_Sync_RegFail", ErrorFormatter.Friendly(ex));
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>Desconecta del servidor remoto y vuelve a modo local.</summary>
    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async void Disconnect()
    {
        var auth = Valdarex.Ui.Core.Auth.AuthContext.Instance;
        // Same permission rule as saving the sync config: SystemSyncManage in the permission set
        // when logged in, otherwise SyncConfigManage.
        var canDisconnect = auth.IsLoggedIn
            ? auth.TryGetPermissions(out var perms) && perms!.Contains(Valdarex.Ui.Core.Security.Permissions.SystemSyncManage)
            : auth.HasPermission(Valdarex.Ui.Core.Security.Permissions.SyncConfigManage);
        if (!canDisconnect)
        {
            StatusMessage.Instance.Error(loc.Get("Str_Settings_Disconnect_NoPerm"));
            return;
        }

        try
        {
            var hasPendingOps = await _syncService.HasPendingOperationsAsync();
            // The confirmation dialog appears only when changes are still waiting to sync, and its
            // title includes the count of those changes.
            if (hasPendingOps)
            {
                var cuentaCambios = await _syncService.CountPendingChangesAsync();
                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = loc.GetFormat("Str_Settings_Disconnect_Pending_Title", cuentaCambios),
                    Content = loc.Get("Str_Settings_Disconnect_Pending_Msg"),
                    PrimaryButtonText = loc.Get("Str_Settings_Disconnect_Confirm"),
                    CloseButtonText = loc.Get("Common_Cancel"),
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                var r = await dialog.ShowAsync();
                // Any result other than the primary button cancels, so nothing below runs.
                if (r != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
            }
        }
        catch (Exception ex)
        {
            StatusMessage.Instance.Error(ErrorFormatter.Friendly(ex));
            return;
        }

        // Si hay sesión activa, cerrarla al desconectar
        var authCtx = Valdarex.Ui.Core.Auth.AuthContext.Instance;
        if (authCtx.IsLoggedIn)
        {
            // The username is remembered before Logout so the login screen can offer it again.
            authCtx.RememberUsernameForNextLogin();
            var keyId = authCtx.CurrentUser?.ClientAuthenticationKeyId;
            authCtx.Logout();
            // The key id is read from CurrentUser before Logout; the store clears only the key that
            // matches that id.
            Valdarex.Ui.Core.Security.ClientAuthenticationKeyStore.ClearActiveMatchingKey(keyId);
            Navigation.Navigator.Instance.Navigate("login");
        }

        // Resetting this flag lets the change-password action run again after a disconnect.
        _changePasswordExecuting = false;
        _sessionAlerts.Warning(loc.Get("Str_Settings_Disconnect_Title"), loc.Get("Str_Settings_Disconnect_Msg"));

        // A failure while clearing the config is ignored, and the screen still switches to local
        // mode.
        try { await _syncService.ClearConfigAsync(); } catch { }
        IsConnected = false;
        ServerConfigInput = string.Empty;
        SyncApiKeyInput = string.Empty;
        SaveConfirmation = loc.Get("Str_Settings_Disconnect_Toast");
        StatusMessage.Instance.Info(loc.Get("Str_Settings_Disconnect_Toast"));
        SyncStatusText = loc.Get("Str_Settings_Local");
        // Commands gated on connection state are re-evaluated before the server status reloads.
        RaiseCommandStates();

        RefreshServerStatusAfterChangeSafe();
    }

    /// <summary>Copia el ID de organización al portapapeles.</summary>
    [RelayCommand]
    private void CopyOrganizationCode()
    {
        // Blank or whitespace-only codes show a warning and leave the clipboard unchanged.
        if (string.IsNullOrWhiteSpace(OrganizationCode))
        {
            StatusMessage.Instance.Warning(loc.Get("Str_Settings_CopyOrg_Empty"));
            return;
        }

        // A new data package replaces whatever text the clipboard held.
        var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dataPackage.SetText(OrganizationCode);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        StatusMessage.Instance.Success(loc.Get("Str_Settings_OrgCode_Copied"));
    }

    /// <summary>Copia el ID del dispositivo al portapapeles.</summary>
    [RelayCommand]
    private void CopyDeviceId()
    {
        // Same blank check as the organization code, with its own warning text.
        if (string.IsNullOrWhiteSpace(DeviceId))
        {
            StatusMessage.Instance.Warning(loc.Get("Str_Settings_CopyDevice_Empty"));
            return;
        }

        var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dataPackage.SetText(DeviceId);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        StatusMessage.Instance.Success(loc.Get("Str_Settings_DeviceCode_Copied"));
    }

}
