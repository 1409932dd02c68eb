/*
 * Shows an organization's audit history as a filterable, sortable, paged table, with a detail
 * dialog and a CSV export of the rows already loaded. InitializeAsync loads the active users into
 * a name map and fills the filter and sort option lists. It then starts the first load. The base
 * class's paging calls LoadPageAsync, which turns the current selections into a filter through
 * BuildFilter, queries and counts entries for the session's organization, and converts them into
 * AuditLogRow items. ExportCsv writes only the contents of Rows, so it depends on what paging has
 * fetched so far.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Auth.Abstractions;
using Valdarex.Audit.Entities;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.AuditLog;

/// <summary>Vista de la pista de auditoría: lee el historial de la organización activa,
/// filtrable por fecha, usuario y categoría. Solo lectura.</summary>
public partial class AuditLogViewModel : PagedListViewModelBase
{
    /// <summary>
    /// Turns a category into its localized label. Any value other than the three handled ones gets
    /// the generic not-available text.
    /// </summary>
    private static string CategoryLabel(AuditCategory category, ILocalizationService loc) => category switch
    {
        AuditCategory.Data => loc.Get("Str_AuditLog_Category_Data"),
        AuditCategory.Security => loc.Get("Str_AuditLog_Category_Security"),
        AuditCategory.Licensing => loc.Get("Str_AuditLog_Category_Licensing"),
        _ => loc.Get("Str_Common_NA"),
    };

    private readonly IAuditLogRepository _auditLogRepo;
    private readonly IUserRepository _userRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IFilePicker _filePicker;
    /// <summary>
    /// Built only from active users in InitializeAsync. Entries by users missing from it are shown
    /// with the not-available text in AppendRows.
    /// </summary>
    private Dictionary<Guid, string> _userNames = new();

    public AuditLogViewModel(
        IAuditLogRepository auditLogRepo,
        IUserRepository userRepo, IDialogService dialogService, ISessionService session,
        IFilePicker filePicker, ILocalizationService loc)
        : base(200, loc)
    {
        _auditLogRepo = auditLogRepo;
        _userRepo = userRepo;
        _dialogService = dialogService;
        _session = session;
        _filePicker = filePicker;
        Rows = new ObservableCollection<AuditLogRow>();
        UserOptions = new ObservableCollection<UserOption>();
        CategoryOptions = new ObservableCollection<AuditCategoryOption>();
        SortOptions = new ObservableCollection<SortOption>();
    }

    public ObservableCollection<AuditLogRow> Rows { get; }
    public ObservableCollection<UserOption> UserOptions { get; }
    public ObservableCollection<AuditCategoryOption> CategoryOptions { get; }
    public ObservableCollection<SortOption> SortOptions { get; }

    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;
    [ObservableProperty] private UserOption? _selectedUser;
    [ObservableProperty] private AuditCategoryOption? _selectedCategory;
    [ObservableProperty] private SortOption? _selectedSort;

    public async Task InitializeAsync()
    {
        var users = await _userRepo.GetAllAsync(
            _session.OrganizationId, activeOnly: true, cancellationToken: default);
        _userNames = users.ToDictionary(u => u.Id, u => u.Name);
        UserOptions.Clear();
        // The first option has a null id, so BuildFilter sends no user filter while it is
        // selected.
        UserOptions.Add(new UserOption(null, Loc.Get("Str_AuditLog_FilterAllUsers")));
        foreach (var user in users)
            UserOptions.Add(new UserOption(user.Id, user.Name));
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

        // Defaults are assigned before AutoReload is given these property names. After that, the
        // first load is started explicitly by ResetAndLoadAsync.
        AutoReload(nameof(FromDate), nameof(ToDate), nameof(SelectedUser), nameof(SelectedCategory),
            nameof(SelectedSort));

        MarkInitialized();
        await ResetAndLoadAsync();
    }

    /// <summary>
    /// From is passed unchanged. To is moved to the last tick of its day: any time on a chosen day
    /// becomes that day's 23:59:59.9999999, so the whole day is included. With no sort selected,
    /// SortBy is null and the order is ascending.
    /// </summary>
    private AuditLogFilter BuildFilter(int skip) => new()
    {
        UserId = SelectedUser?.Id,
        Category = SelectedCategory?.Value,
        From = FromDate,
        To = ToDate?.Date.AddDays(1).AddTicks(-1),
        Skip = skip,
        Take = PageSize,
        SortBy = SelectedSort?.Value,
        SortDescending = SelectedSort?.Descending ?? false,
    };

    /// <summary>
    /// The same filter drives the query and the count, so Total is the size of the full match and
    /// Fetched is the size of this page.
    /// </summary>
    protected override async Task<(int Fetched, int Total)> LoadPageAsync(int skip, bool append)
    {
        var filter = BuildFilter(skip);
        var entries = await _auditLogRepo.QueryAsync(_session.OrganizationId, filter);
        var total = await _auditLogRepo.CountAsync(_session.OrganizationId, filter);
        // Rows is cleared only after both awaits finish, so a replacing load keeps the old rows
        // visible until new data arrives.
        if (!append) Rows.Clear();
        AppendRows(entries);
        return (entries.Count, total);
    }

    private void AppendRows(IReadOnlyList<AuditLogEntry> entries)
    {
        foreach (var entry in entries)
            Rows.Add(new AuditLogRow(
                entry.CreatedAt,
                _userNames.GetValueOrDefault(entry.UserId, Loc.Get("Str_Common_NA")),
                CategoryLabel(entry.Category, Loc),
                entry.Summary,
                entry.EntityType,
                entry.EntityId,
                entry.Metadata));
    }

    /// <summary>
    /// Concurrent executions are allowed, so a new detail dialog can be requested while an earlier
    /// one is still awaited.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ShowDetail(AuditLogRow row)
    {
        // The whole row is passed on, including EntityType, EntityId and Metadata, which the table
        // and the export do not use.
        await _dialogService.ShowAuditLogDetailDialogAsync(row);
    }

    [RelayCommand]
    private async Task ExportCsv()
    {
        // Does nothing when no rows are loaded or when the picker returns null on cancel.
        if (Rows.Count == 0) return;
        var path = await _filePicker.PickFileToSaveAsync(
            "CSV (*.csv)|*.csv", $"auditoria_{LocalDay.Now:yyyyMMdd_HHmm}.csv");
        if (path is null) return;

        var sb = new StringBuilder();
        // The header is fixed text with four columns, and the dates use an invariant format
        // regardless of the UI language.
        sb.AppendLine("Fecha,Usuario,Categoria,Evento");
        foreach (var row in Rows)
            sb.AppendLine(string.Join(',',
                CsvField(row.CreatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
                CsvField(row.UserName),
                CsvField(row.CategoryLabel),
                CsvField(row.Summary)));
        // Written as UTF-8 with a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>
    /// Wraps a field in quotes when it contains a comma, a quote or a line feed, and doubles any
    /// inner quotes. For example, say "hi" becomes "say ""hi""".
    /// </summary>
    private static string CsvField(string value) =>
        value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? $"\"{value.Replace("\"", "\"\"")}\""
            : value;
}

/// <summary>Fila de un registro de auditoría ya traducido para la tabla.</summary>
public record AuditLogRow(
    DateTime CreatedAt,
    string UserName,
    string CategoryLabel,
    string Summary,
    string EntityType,
    Guid? EntityId,
    string? Metadata);
