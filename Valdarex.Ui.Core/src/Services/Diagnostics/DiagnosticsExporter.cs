/*
 * Builds a plain-text diagnostic report and can package it into a zip along with the raw log
 * files. BuildReportAsync adds sections in a fixed order to one shared StringBuilder: application,
 * machine, installation, license, database, sync, backups and logs. Each section starts with
 * Section and is filled with aligned Line rows. ExportAsync calls BuildReportAsync first and
 * writes its text as the first zip entry. It then copies each *.log file from the log folder into
 * the zip under logs/. Database queries run one after another on the single injected context, and
 * every count ignores global query filters.
 */
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Valdarex.Licensing;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.Ui.Core.Services.Diagnostics;

/// <summary>
/// Reúne la información que un cliente puede mandar para que se diagnostique
/// un fallo a distancia.
///
/// PRIVACIDAD:
///   · Incluye versión, máquina, estado de la licencia, conteos y los
///     registros.
///   · NO incluye la base de datos, ni precios, ni ventas, ni contraseñas.
///
/// El informe es texto plano y sin formato.
/// </summary>
public class DiagnosticsExporter : IDiagnosticsExporter
{
    private const string ReportEntryName = "diagnostico.txt";

    private readonly ValdarexDbContext       _db;
    private readonly FileLogWriter         _logs;
    private readonly ILicenseStateService  _license;
    private readonly DeviceConfigService   _deviceConfig;
    private readonly ISessionService       _session;
    private readonly IBackupService        _backups;

    public DiagnosticsExporter(
        ValdarexDbContext       db,
        FileLogWriter         logs,
        ILicenseStateService  license,
        DeviceConfigService   deviceConfig,
        ISessionService       session,
        IBackupService        backups)
    {
        _db           = db;
        _logs         = logs;
        _license      = license;
        _deviceConfig = deviceConfig;
        _session      = session;
        _backups      = backups;
    }

    /// <summary>
    /// Uses local time to the minute with a 24-hour clock, so two exports made within the same
    /// minute suggest the same name.
    /// </summary>
    public string SuggestedFileName =>
        $"valdarex-diagnostico-{DateTime.Now:yyyy-MM-dd-HHmm}.zip";

    /// <summary>
    /// El informe de texto. Se devuelve para que la ventana pueda mostrárselo
    /// al cliente antes de guardar.
    /// </summary>
    public async Task<string> BuildReportAsync(CancellationToken ct = default)
    {
        var text = new StringBuilder();

        text.AppendLine("VALDAREX POS — INFORME DE DIAGNÓSTICO");
        // The invariant culture keeps the timestamp and its UTC offset in the same layout whatever
        // culture the machine uses.
        text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Generado: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}"));
        text.AppendLine();
        text.AppendLine("Contiene estado del sistema y conteos. No contiene productos, precios,");
        text.AppendLine("ventas, clientes ni contraseñas.");

        // Each database-backed section is awaited before the next one starts, so only one query is
        // ever running on the shared context at a time.
        await AppendApplicationAsync(text, ct);
        AppendMachine(text);

        AppendInstallation(text);
        AppendLicense(text);

        await AppendDatabaseAsync(text, ct);
        await AppendSyncAsync(text, ct);
        AppendBackups(text);
        AppendLogs(text);

        return text.ToString();
    }

    public async Task ExportAsync(string destinationZipPath, CancellationToken ct = default)
    {
        // The whole report is built before the target file is opened. If a query fails or is
        // cancelled, any existing file at that path is left as it was; FileMode.Create truncates
        // it only after this point.
        var report = await BuildReportAsync(ct);

        await using var file = new FileStream(destinationZipPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // Declared after the FileStream, so it is disposed first. That writes the zip's central
        // directory while the underlying file is still open.
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);

        var entry = zip.CreateEntry(ReportEntryName);
        // The explicit block disposes the writer and the entry stream, which flushes the report
        // into its entry before any log entry is created.
        await using (var stream = entry.Open())
        await using (var writer = new StreamWriter(stream, Encoding.UTF8))
        {
            await writer.WriteAsync(report.AsMemory(), ct);
        }

        // Los registros, tal cual están en disco.
        if (Directory.Exists(_logs.DirectoryPath))
        {
            // Only *.log files directly inside the folder are attached. This matches the file
            // count that AppendLogs reports.
            foreach (var log in Directory.EnumerateFiles(_logs.DirectoryPath, "*.log"))
            {
                // Checked once per file, so cancellation stops the export between log copies.
                ct.ThrowIfCancellationRequested();

                // FileShare.ReadWrite: el registro puede seguir escribiéndose
                // mientras se exporta, y no queremos bloquear el logging por ello.
                await using var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The entry name keeps only the file name, so logs land flat under logs/ inside
                // the zip.
                var target = zip.CreateEntry("logs/" + Path.GetFileName(log));
                // Both streams are disposed at the end of each iteration, so each log entry is
                // closed before the next one is created.
                await using var targetStream = target.Open();
                await source.CopyToAsync(targetStream, ct);
            }
        }
    }

    // ── Secciones ────────────────────────────────────────────────────────

    private async Task AppendApplicationAsync(StringBuilder text, CancellationToken ct)
    {
        var assembly = typeof(DiagnosticsExporter).Assembly;

        Section(text, "APLICACIÓN");
        // Uses the informational version first, then the assembly version, and "desconocida" only
        // when neither is present.
        Line(text, "Versión",    assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                  ?? assembly.GetName().Version?.ToString() ?? "desconocida");
        Line(text, "Producto",   assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "-");
        Line(text, "Ejecutable", AppContext.BaseDirectory);

        // Las migraciones aplicadas: si la base de datos está atrás o
        // adelantada respecto del ejecutable, el equipo está actualizado
        // a medias.
        var applied = (await _db.Database.GetAppliedMigrationsAsync(ct)).ToList();
        var pending = (await _db.Database.GetPendingMigrationsAsync(ct)).ToList();

        // Takes the last name in the applied list, or "ninguna" on a database with no migrations
        // applied.
        Line(text, "Última migración",      applied.LastOrDefault() ?? "ninguna");
        Line(text, "Migraciones aplicadas", applied.Count.ToString(CultureInfo.InvariantCulture));
        Line(text, "Migraciones pendientes", pending.Count.ToString(CultureInfo.InvariantCulture));
    }

    private static void AppendMachine(StringBuilder text)
    {
        Section(text, "MÁQUINA");
        Line(text, "Sistema",           Environment.OSVersion.VersionString);
        Line(text, "Arquitectura",      Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits");
        Line(text, ".NET",              Environment.Version.ToString());
        Line(text, "Equipo",            Environment.MachineName);
        Line(text, "Cultura",           CultureInfo.CurrentUICulture.Name);
        // Integer division truncates, so a working set of 157,286,400 bytes prints as 150 MB.
        Line(text, "Memoria del proceso", $"{Environment.WorkingSet / 1024 / 1024} MB");
    }

    private void AppendInstallation(StringBuilder text)
    {
        Section(text, "INSTALACIÓN");
        Line(text, "Modo",                _deviceConfig.AuthMode);
        // A null ApiUrl means a local installation; AppendSyncAsync uses the same test.
        Line(text, "URL del servidor",    _deviceConfig.ApiUrl ?? "(ninguna — instalación local)");
        Line(text, "Tema",                _deviceConfig.Theme);
        Line(text, "Sesión activa",       _session.IsAuthenticated ? "sí" : "no");
        Line(text, "Organización",        _session.OrganizationId.ToString());
        Line(text, "Dispositivo",         _session.DeviceId.ToString());
        Line(text, "Usuario",             _session.UserId.ToString());
    }

    private void AppendLicense(StringBuilder text)
    {
        // Current is read once, so every row in this section comes from the same result.
        var result = _license.Current;

        Section(text, "LICENCIA");
        Line(text, "Estado",         result.Status.ToString());
        Line(text, "Mensaje",        result.Message ?? "-");

        // Without a stored token, only status, message and this row are printed.
        if (result.Token is null)
        {
            Line(text, "Token", "no hay licencia almacenada");
            return;
        }

        var token = result.Token;
        Line(text, "Licencia",       token.LicenseId.ToString());
        Line(text, "Cliente",        token.Customer);
        Line(text, "Emitida",        token.IssuedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // A null expiry is shown as "perpetua".
        Line(text, "Vence",          token.ExpiresAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "perpetua");
        var grants = GrantSet.FromToken(token);
        // Prints "ninguna" both when no grant set comes back and when it has no feature keys.
        Line(text, "Funciones",      grants?.FeatureKeys is { Count: > 0 } ? grants.ToText().Replace(",", ", ") : "ninguna");
        Line(text, "Huella",         token.MachineFingerprint);
    }

    private async Task AppendDatabaseAsync(StringBuilder text, CancellationToken ct)
    {
        Section(text, "BASE DE DATOS");
        Line(text, "Ruta",        InstanceLocation.DatabasePath);
        // A missing database file counts as 0 bytes. DescribeSize then shows, for example, 512 as
        // "512 B" and 1536 as "1.5 KB".
        Line(text, "Tamaño",      DescribeSize(FileSizeOrZero(InstanceLocation.DatabasePath)));

        // IgnoreQueryFilters: el diagnóstico se hace contra la BD real,
        // incluyendo lo que el filtro pueda estar ocultando.
        Line(text, "Usuarios",    await _db.Users.IgnoreQueryFilters().CountAsync(ct));
        Line(text, "Productos",   await _db.Products.IgnoreQueryFilters().CountAsync(ct));
        Line(text, "Lotes",       await _db.Lots.IgnoreQueryFilters().CountAsync(ct));
        Line(text, "Movimientos", await _db.LotMovements.IgnoreQueryFilters().CountAsync(ct));
        Line(text, "Ventas",      await _db.Sales.IgnoreQueryFilters().CountAsync(ct));
        Line(text, "Turnos",      await _db.Shifts.IgnoreQueryFilters().CountAsync(ct));
    }

    private async Task AppendSyncAsync(StringBuilder text, CancellationToken ct)
    {
        Section(text, "SINCRONIZACIÓN");

        // Local installations still get the outbox figures below, because there is no return here.
        if (_deviceConfig.ApiUrl is null)
            Line(text, "Estado", "instalación local — no sincroniza");

        var outbox = _db.ChangeLogs.IgnoreQueryFilters();

        var total   = await outbox.CountAsync(ct);
        // A change is pending when its SyncedAt is still null.
        var pending = await outbox.CountAsync(c => c.SyncedAt == null, ct);

        // Lo más viejo sin enviar es lo que más importa.
        var oldestPending = pending > 0
            ? await outbox.Where(c => c.SyncedAt == null).MinAsync(c => (DateTime?)c.CreatedAt, ct)
            : null;

        // The cast to DateTime? makes MAX return null on an empty table, or when no row has been
        // sent yet, instead of throwing. Describe then prints "nunca".
        var lastSync = await outbox.MaxAsync(c => (DateTime?)c.SyncedAt, ct);

        Line(text, "Eventos registrados",       total);
        Line(text, "Pendientes de enviar",      pending);
        if (pending > 0)
            Line(text, "Más antiguo pendiente", Describe(oldestPending));
        Line(text, "Último enviado",            Describe(lastSync));
    }

    private void AppendBackups(StringBuilder text)
    {
        Section(text, "RESPALDOS");

        var backups = _backups.List();
        // List is called once, and the same snapshot drives the count, the empty check and the
        // listing.
        Line(text, "Cantidad", backups.Count);
        Line(text, "Carpeta",  InstanceLocation.BackupsDirectory);

        if (backups.Count == 0)
        {
            Line(text, "Más reciente", "ninguno");
            return;
        }

        // Los más recientes, para ver de un vistazo si los respaldos están
        // al día o si lleva semanas sin hacerse ninguno.
        foreach (var b in backups.OrderByDescending(f => f.CreatedAt).Take(10))
        {
            // The kind is padded to 11 columns, so the size column lines up for both "manual" and
            // "automático".
            text.AppendLine($"  {b.CreatedAt:yyyy-MM-dd HH:mm}  {(b.IsAutomatic ? "automático" : "manual"),-11}  {DescribeSize(b.SizeBytes)}");
        }
    }

    private void AppendLogs(StringBuilder text)
    {
        Section(text, "REGISTROS");
        Line(text, "Carpeta", _logs.DirectoryPath);

        if (!Directory.Exists(_logs.DirectoryPath))
        {
            Line(text, "Ficheros", "ninguno — no se ha registrado nada todavía");
            return;
        }

        // Uses the same pattern as the copy loop in ExportAsync, so this number matches the files
        // attached to the zip.
        var logs = Directory.GetFiles(_logs.DirectoryPath, "*.log");
        Line(text, "Ficheros",  logs.Length);
        Line(text, "Adjuntos",  "sí, en la carpeta logs/ de este zip");
    }

    // ── Formato ──────────────────────────────────────────────────────────

    private static void Section(StringBuilder text, string title)
    {
        text.AppendLine();
        text.AppendLine(new string('─', 60));
        text.AppendLine(title);
        text.AppendLine(new string('─', 60));
    }

    private static void Line(StringBuilder text, string label, string value)
    {
        // Labels are left-aligned in 24 columns. For example, "Versión" (7 characters) is followed
        // by 17 spaces, then ": ".
        text.AppendLine($"{label,-24}: {value}");
    }

    private static void Line(StringBuilder text, string label, int value) =>
        Line(text, label, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The " UTC" suffix is added whatever the DateTimeKind of the value is. Null becomes "nunca".
    /// </summary>
    private static string Describe(DateTime? moment) =>
        moment is null ? "nunca" : moment.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

    /// <summary>
    /// Returns 0 when the path does not exist, so the size row never throws for a missing database.
    /// </summary>
    private static long FileSizeOrZero(string path) =>
        File.Exists(path) ? new FileInfo(path).Length : 0;

    /// <summary>Tamaño legible para un humano.</summary>
    private static string DescribeSize(long bytes) => bytes switch
    {
        < 1024           => $"{bytes} B",
        < 1024 * 1024    => $"{bytes / 1024.0:0.#} KB",
        _                => $"{bytes / 1024.0 / 1024.0:0.#} MB",
    };
}
