/*
 * Drives the audit history screen: it fills the user, category and sort choices, then loads pages
 * of audit entries that match the current filters into Rows. Each entry is turned into a display
 * row, with user ids resolved through a name map that is built once at start-up. Changing any
 * filter or the sort reloads the list from the first page. Export repeats the same query in
 * batches of ExportBatch until the results run out, and writes every row to one CSV file.
 */
using System.Globalization;
using System.Text;
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Audit.Entities;
using Valdarex.Auth.Abstractions;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.AuditLog;

/// <summary>
/// Bitácora de auditoría: el historial de actividad de la organización. Filtros (usuario, categoría,
/// rango de fechas) y paginación sobre <c>AuditLogEntry</c> vía <see cref="IAuditLogRepository"/>.
/// </summary>
public partial class AuditLogViewModel : PagedListViewModelBase
{
    private IAuditLogRepository _auditLogRepo = null!;
    private IUserRepository _userRepo = null!;
    private IDialogService _dialogService = null!;
    private ISessionService _session = null!;
    private IFilePicker _filePicker = null!;

    /// <summary>
    /// Export asks for this many entries per query, and the loop ends at the first batch that is
    /// shorter than this.
    /// </summary>
    private const int ExportBatch = 1000;

    public AuditLogViewModel(
        IAuditLogRepository auditLogRepo,
        IUserRepository userRepo,
        IDialogService dialogService,
        ISessionService session,
        IFilePicker filePicker,
        ILocalizationService loc) : base(50, loc)
    {
        _auditLogRepo = auditLogRepo;
        _userRepo = userRepo;
        _dialogService = dialogService;
        _session = session;
        _filePicker = filePicker;
    }

    public ObservableCollection<AuditLogRow> Rows { get; } = new();

    // opciones de filtro (poblar en InitializeAsync)
    public ObservableCollection<UserOption> UserOptions { get; } = new();
    public ObservableCollection<AuditCategoryOption> CategoryOptions { get; } = new();
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;
    [ObservableProperty] private UserOption? _selectedUser;
    [ObservableProperty] private AuditCategoryOption? _selectedCategory;
    [ObservableProperty] private SortOption? _selectedSort;

    /// <summary>
    /// Maps user id to display name for RowOf; it stays empty until InitializeAsync runs, and
    /// ToDictionary throws if two users share an id.
    /// </summary>
    private Dictionary<Guid, string> _userNames = new();

    /// <summary>
    /// Users are loaded before anything else so that RowOf can resolve names. Defaults are selected
    /// before AutoReload is registered, and the first load happens once, through ResetAndLoadAsync,
    /// after MarkInitialized.
    /// </summary>
    public async Task InitializeAsync()
    {
        var users = await _userRepo.GetAllAsync(_session.OrganizationId);
        _userNames = users.ToDictionary(u => u.Id, u => u.Name);

        UserOptions.Clear();
        // The option with a null id means no user filter, because BuildFilter passes its id
        // straight through as UserId.
        UserOptions.Add(new UserOption(null, Loc.Get("Str_AuditLog_FilterAllUsers")));
        foreach (var u in users)
            UserOptions.Add(new UserOption(u.Id, u.Name));
        SelectedUser = UserOptions[0];

        CategoryOptions.Clear();
        CategoryOptions.Add(new AuditCategoryOption(null, Loc.Get("Str_AuditLog_FilterAllCategories")));
        CategoryOptions.Add(new AuditCategoryOption(AuditCategory.Data, Loc.Get("Str_AuditLog_Category_Data")));
        CategoryOptions.Add(new AuditCategoryOption(AuditCategory.Security, Loc.Get("Str_AuditLog_Category_Security")));
        CategoryOptions.Add(new AuditCategoryOption(AuditCategory.Licensing, Loc.Get("Str_AuditLog_Category_Licensing")));
        SelectedCategory = CategoryOptions[0];

        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, Loc, "createdAt", "Str_Common_SortFieldDate", SortKind.Date);
        SortChoices.AddBoth(SortOptions, Loc, "category", "Str_Common_SortFieldCategory", SortKind.Text);
        SelectedSort = SortOptions[0];

        AutoReload(nameof(FromDate), nameof(ToDate), nameof(SelectedUser), nameof(SelectedCategory),
            nameof(SelectedSort));

        MarkInitialized();
        await ResetAndLoadAsync();
    }

    /// <summary>
    /// ToDate is moved to the last tick of its day, so a ToDate of some day at midnight includes
    /// every entry from that day. Take falls back to PageSize unless export passes its batch size,
    /// and the sort is ascending when nothing is selected.
    /// </summary>
    private AuditLogFilter BuildFilter(int skip, int? take = null) => new()
    {
        UserId = SelectedUser?.Id,
        Category = SelectedCategory?.Value,
        From = FromDate,
        To = ToDate?.Date.AddDays(1).AddTicks(-1),
        Skip = skip,
        Take = take ?? PageSize,
        SortBy = SelectedSort?.Value,
        SortDescending = SelectedSort?.Descending ?? false,
    };

    /// <summary>
    /// Clears Rows only for a fresh load, so appended pages stack onto the earlier ones.
    /// </summary>
    protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
    {
        var filter = BuildFilter(skip);
        var entries = await _auditLogRepo.QueryAsync(_session.OrganizationId, filter);

        if (!append) Rows.Clear();
        AppendRows(entries);

        // si es la primera página y ya trae todos, el total sale sin segunda query
        var total = skip == 0 && entries.Count < PageSize
            ? entries.Count
            : await _auditLogRepo.CountAsync(_session.OrganizationId, filter);

        return (entries.Count, total);
    }

    private void AppendRows(IReadOnlyList<AuditLogEntry> entries)
    {
        foreach (var e in entries)
            Rows.Add(RowOf(e));
    }

    /// <summary>
    /// Entries whose user is not in _userNames, such as deleted users, show the localized N/A
    /// label.
    /// </summary>
    private AuditLogRow RowOf(AuditLogEntry e) => new(
        e.CreatedAt,
        _userNames.GetValueOrDefault(e.UserId, Loc.Get("Str_Common_NA")),
        CategoryLabel(e.Category),
        e.Summary,
        e.EntityType,
        e.EntityId,
        e.Metadata);

    // modal con el detalle del evento seleccionado
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ShowDetail(AuditLogRow row)
        => await _dialogService.ShowAuditLogDetailDialogAsync(row);

    /// <summary>
    /// Any category outside the three known ones shows as N/A and does not throw.
    /// </summary>
    private string CategoryLabel(AuditCategory category) => category switch
    {
        AuditCategory.Data => Loc.Get("Str_AuditLog_Category_Data"),
        AuditCategory.Security => Loc.Get("Str_AuditLog_Category_Security"),
        AuditCategory.Licensing => Loc.Get("Str_AuditLog_Category_Licensing"),
        _ => Loc.Get("Str_Common_NA"),
    };

    // Exporta la consulta actual entera (los filtros ignorando la página) en lotes al CSV elegido,
    // sin limitar la cantidad.
    [RelayCommand]
    private async Task ExportCsv()
    {
        // Returns without prompting when the visible list is empty.
        if (Rows.Count == 0) return;
        var path = await _filePicker.PickFileToSaveAsync("CSV (*.csv)|*.csv", $"auditoria_{LocalDay.Now:yyyyMMdd_HHmm}.csv");
        if (path is null) return;

        var sb = new StringBuilder();
        sb.AppendLine("Fecha,Usuario,Categoria,Evento");

        // For 2500 matching entries the batches are 1000, 1000 and 500, so the loop stops after
        // three queries. For exactly 2000 entries, a third, empty query ends it.
        var skip = 0;
        while (true)
        {
            var batch = await _auditLogRepo.QueryAsync(
                _session.OrganizationId, BuildFilter(skip, ExportBatch));
            foreach (var row in batch.Select(RowOf))
            {
                // Times are converted to local time and formatted with the invariant culture, so
                // the format does not depend on the user's locale. Only four columns are written.
                sb.AppendLine(string.Join(',',
                    CsvField(LocalDay.ToLocal(row.CreatedAt).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
                    CsvField(row.UserName),
                    CsvField(row.CategoryLabel),
                    CsvField(row.Summary)));
            }
            if (batch.Count < ExportBatch) break;
            skip += ExportBatch;
        }

        // UTF8 con BOM: Excel abre acentos correctamente
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// A field is quoted only when it contains a comma, a quote or a newline, and inner quotes are
    /// doubled, so a,"b" becomes "a,""b""".
    /// </summary>
    private static string CsvField(string value)
        => value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
}

/// <summary>Una fila de la grilla de auditoría ya resuelta para mostrar.</summary>
public record AuditLogRow(
    DateTime CreatedAt,
    string UserName,
    string CategoryLabel,
    string Summary,
    string EntityType,
    Guid? EntityId,
    string? Metadata);
