/*
 * Drives a filterable on-screen report and turns the same result into a printed document and an
 * .xlsx file. A derived report supplies its title, columns, export cells and LoadAsync, which
 * fills the page through SetResult and, optionally, SetBlock. The base owns the date range, the
 * sort choice, the location subscription and the loading and error state. InitializeAsync must run
 * first: it loads the location, builds the sort menu, marks the report ready and does the first
 * load. After that, date and location changes request reloads through the one shared SerialReload
 * instance. Printing and export read Rows, Kpis, BlockKpis and Columns as they stand, so they
 * output whatever was last shown.
 */
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Export;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Base de todos los informes en pantalla: UNA sola maquinaria. El informe en vivo
/// (fechas, orden, indicadores, local) y, desde la misma vista, su papel y su Excel.
/// Cada informe describe su Excel (<see cref="ExportCells"/>) aparte de su pantalla.
/// </summary>
public abstract partial class TabularReportViewModel : ObservableObject, IDisposable
{
    private readonly ISessionService session;
    private readonly IPrintService printService;
    private readonly IFilePicker filePicker;
    private readonly ILocalizationService loc;
    private readonly INavigationService navigation;
    private readonly ISettingsRepository settings;
    private readonly ViewingLocation locations;
    /// <summary>
    /// Every load in this class goes through this one instance: the first load and ReloadAsync use
    /// RunAsync, while filter and location changes use RunLatest with ShowError as the failure
    /// callback.
    /// </summary>
    private readonly SerialReload _loads = new();
    /// <summary>
    /// Non-null only while subscribed to the location; it also guards InitializeAsync so that a
    /// second entry does not subscribe twice.
    /// </summary>
    private Action? _placeHandler;
    /// <summary>
    /// Set by Dispose; the location handler checks it and does nothing once the report is closed.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// False until InitializeAsync has run, so filter and sort changes made before then only
    /// refresh Subtitle or do nothing, instead of loading.
    /// </summary>
    private bool _ready;

    [ObservableProperty]
    private SortOption? _selectedSort;

    [ObservableProperty]
    private DateTime? _dateFrom;

    [ObservableProperty]
    private DateTime? _dateTo;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _note = string.Empty;

    [ObservableProperty]
    private string _blockTitle = string.Empty;

    public abstract string Title { get; }

    public abstract IReadOnlyList<ReportColumn> Columns { get; }

    protected abstract string ExportFileStem { get; }

    protected abstract Task LoadAsync();

    protected abstract IReadOnlyList<IReadOnlyList<XlsxCell>> ExportCells();

    protected TabularReportViewModel(
        ISessionService session, IPrintService printService, IFilePicker filePicker, ILocalizationService loc,
        INavigationService navigation, ISettingsRepository settings, ViewingLocation locations,
        DateTime? defaultFrom = null)
    {
        this.session = session;
        this.printService = printService;
        this.filePicker = filePicker;
        this.loc = loc;
        this.navigation = navigation;
        this.settings = settings;
        this.locations = locations;

        Rows = new ObservableCollection<ReportRowView>();
        Kpis = new ObservableCollection<ReportKpi>();
        SortOptions = new ObservableCollection<SortOption>();
        // Writing the backing fields directly sets the defaults without raising OnDateFromChanged
        // or OnDateToChanged, so construction never triggers Changed.
        _dateFrom = defaultFrom ?? LocalDay.Today;
        _dateTo = LocalDay.Today;
        BlockKpis = new ObservableCollection<ReportKpi>();
    }

    public ViewingLocation Locations => locations;
    protected ISessionService Session => session;
    protected ILocalizationService Loc => loc;

    /// <summary>El informe ya cargó al menos una vez (los cambios de filtros no lo pisan).</summary>
    protected bool IsReady => _ready;

    public ObservableCollection<ReportRowView> Rows { get; }

    public ObservableCollection<ReportKpi> Kpis { get; }

    public ObservableCollection<SortOption> SortOptions { get; }

    /// <summary>
    /// Computed from SortOptions, so InitializeAsync raises its change notification by hand after
    /// filling the menu.
    /// </summary>
    public bool HasSort => SortOptions.Count > 0;

    /// <summary>El usuario puede ver informes.</summary>
    public virtual bool Allowed => session.Can("reports.view");

    /// <summary>Un cierre es un día; un directorio de clientes no tiene periodo.</summary>
    public virtual bool UsesDates => true;

    /// <summary>El periodo global no maneja sedes: matiz LOCAL de cada informe.</summary>
    public virtual bool UsesPlace => true;

    protected virtual string PrintIntro => string.Empty;

    public bool CanPrint => session.Can("reports.export");

    public bool CanSeeCost => ProfitPresentation.CanSee(session);

    public bool HasRows => Rows.Count > 0;

    public bool HasNote => Note.Length > 0;

    /// <summary>Las cabeceras, para el Excel: ALINEADAS con las celdas que describe
    /// cada fila, porque una cabecera de más rompe el orden de todo el documento.</summary>
    public string[] Headers => Columns.Select(c => c.Header).ToArray();

    public ObservableCollection<ReportKpi> BlockKpis { get; }

    /// <summary>
    /// Both a title and at least one indicator are needed; an empty title or an empty list hides
    /// the block.
    /// </summary>
    public bool HasBlock => BlockTitle.Length > 0 && BlockKpis.Count > 0;

    /// <summary>Un cuadro de resumen ADICIONAL encima de la tabla, con su título y sus
    /// indicadores. Un título vacío lo oculta.</summary>
    protected void SetBlock(string title, IEnumerable<ReportKpi> kpis)
    {
        BlockKpis.Clear();
        foreach (var k in kpis) BlockKpis.Add(k);
        BlockTitle = title;
        // OnBlockTitleChanged only fires when the title text changes, so this explicit
        // notification covers a repeated title that now has new indicators.
        OnPropertyChanged(nameof(HasBlock));
    }

    /// <summary>Rango legible + local. Es el mismo que lleva la impresión.</summary>
    public virtual string Subtitle
    {
        get
        {
            var parts = new List<string>();
            // A null date concatenates as an empty string, so a missing DateFrom yields " - "
            // followed by the end date rather than throwing.
            if (UsesDates)
                parts.Add((DateFrom?.ToString("d", CultureInfo.CurrentCulture)) + " - "
                          + (DateTo?.ToString("d", CultureInfo.CurrentCulture)));
            // The parts are joined with " · ", so a report with both filters reads "from - to ·
            // label", and one without dates shows only the label.
            if (UsesPlace && locations?.Label is { Length: > 0 })
                parts.Add(locations.Label);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Las opciones de orden del informe ya en el idioma activo.</summary>
    protected virtual IEnumerable<SortOption> BuildSortOptions() => Array.Empty<SortOption>();

    /// <summary>El criterio vigente: el de la opción elegida (con su dirección); si aún
    /// no hay, el por defecto del informe.</summary>
    protected (string Column, bool Descending) SortBy(string fallback, bool fallbackDescending = false)
    {
        var o = SelectedSort;
        // A selected option always wins; the fallback only applies before InitializeAsync has
        // picked the first option or when the report has none.
        return o is null ? (fallback, fallbackDescending) : (o.Value, o.Descending);
    }

    /// <summary>Se llama al cambiar el orden elegido, solo con el informe ya cargado.</summary>
    protected virtual void SortChanged()
    {
    }

    /// <summary>Un cambio de filtro dispara la recarga entera del informe. El propio
    /// <c>LoadAsync</c> pinta el vacío / los datos y el rótulo de la tabla.</summary>
    protected void Changed()
    {
        OnPropertyChanged(nameof(Subtitle));
        // Before InitializeAsync the change only refreshes the subtitle; afterwards the whole
        // report reloads, and any failure reaches ShowError.
        if (_ready) _loads.RunLatest(RunLoadAsync, ShowError);
    }

    /// <summary>Carga al entrar. El local se añade aquí (no antes) y se refresca solo
    /// si la sede global cambia mientras el informe está abierto.</summary>
    public async Task InitializeAsync()
    {
        if (UsesPlace && locations is not null && _placeHandler is null)
        {
            await locations.LoadAsync();
            if (_closed) return;
            // The handler reloads through RunLatest like a date change, so a location switch and a
            // date edit share the same reload path.
            _placeHandler = () => { if (!_closed) _loads.RunLatest(RunLoadAsync, ShowError); };
            locations.Subscribe(_placeHandler);
        }

        // El menú de orden se arma UNA vez: volver a entrar no lo duplica.
        if (SortOptions.Count == 0)
        {
            foreach (var o in BuildSortOptions())
                SortOptions.Add(o);
            // The first option becomes the default; this happens while _ready is still false, so
            // OnSelectedSortChanged does not call SortChanged for it.
            SelectedSort ??= SortOptions.FirstOrDefault();
            OnPropertyChanged(nameof(HasSort));
        }

        // Set before the first load, so filter changes made while that load runs already request
        // reloads.
        _ready = true;
        OnPropertyChanged(nameof(Subtitle));
        await _loads.RunAsync(RunLoadAsync);
    }

    /// <summary>Recarga pedida desde fuera (el botón de la caja del informe). Puede
    /// resolverse sin leer de nuevo el disco: lo decide cada informe.</summary>
    public virtual Task ReloadAsync() => _loads.RunAsync(RunLoadAsync);

    private async Task RunLoadAsync()
    {
        // The finally block resets IsLoading even when LoadAsync throws; the exception itself
        // still propagates to whoever ran the load.
        IsLoading = true;
        try
        {
            await LoadAsync();
            // LoadAsync refresca la sede del informe (lo que se ve): sincroniza el
            // rótulo del periodo SIN disparar otra recarga.
            OnPropertyChanged(nameof(Subtitle));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Un fallo de carga en vez de quedarse la tabla girando para siempre.</summary>
    protected void ShowError(Exception ex)
        => ErrorMessage = loc.Get("Str_Common_Error") + ": " + ex.Message;

    /// <summary>Rango normalizado: si las fechas llegan invertidas, se intercambian.</summary>
    protected (DateTime From, DateTime To) Range()
    {
        // A missing date counts as today, and only the day part is kept. For example, a from date
        // of the 20th and a to date of the 10th come back as (10th, 20th).
        var from = (DateFrom ?? LocalDay.Today).Date;
        var to = (DateTo ?? LocalDay.Today).Date;
        return to < from ? (to, from) : (from, to);
    }

    /// <summary>Montos del informe ("2.000,50"): de una sola vez, porque un monto de
    /// reporte NUNCA lleva prefijo ni sufijo de moneda.</summary>
    protected static string Money(decimal v) => v.ToString("N2", CultureInfo.CurrentCulture);

    // Los informes no pintan con las propiedades del modelo: describen sus filas así,
    // y las dos presentaciones (tabla/tarjetas) consumen el mismo texto y el mismo estado.
    protected ReportRowView RowOf(bool bold, params string[] texts)
    {
        // Each text takes its width and alignment from the column at the same index, so a row must
        // not have more texts than Columns; fewer texts simply give a shorter row.
        var cols = Columns;
        var cells = new List<ReportCell>();
        cells.AddRange(texts.Select((t, i) => new ReportCell(t, cols[i].Width, cols[i].Right, bold)));
        return new ReportRowView(cells, bold);
    }

    /// <summary>Deja la página con un resultado: filas, indicadores y nota se presentan juntos.</summary>
    protected void SetResult(IEnumerable<ReportRowView> rows, IEnumerable<ReportKpi> kpis, string note = "")
    {
        // LoadAsync is expected to call this on every load, replacing rows, indicators and note in
        // one go.
        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);

        Kpis.Clear();
        foreach (var k in kpis) Kpis.Add(k);

        // El resumen extra lo vuelve a poner cada informe con SetBlock.
        BlockKpis.Clear();
        BlockTitle = string.Empty;

        Note = note;
        // Un resultado nuevo borra el error anterior.
        ErrorMessage = string.Empty;
        NotifyShape();
    }

    /// <summary>Deja el informe VACÍO.</summary>
    protected void ClearResult() => SetResult(Array.Empty<ReportRowView>(), Array.Empty<ReportKpi>(), string.Empty);

    /// <summary>
    /// Virtual so a report can raise more notifications. Raising Columns lets bound views re-read a
    /// column list that may differ per result, and the command refresh re-checks CanExportExcel,
    /// which depends on HasRows.
    /// </summary>
    protected virtual void NotifyShape()
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(Columns));
        ExportExcelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Exactamente este informe en papel: el título, el nombre del negocio PEGADO al
    /// rango ("Negocio · 18/08/2025 - 18/08/2025"), los indicadores, el resumen extra,
    /// la nota y la tabla con sus filas de total.
    /// </summary>
    public async Task<PrintDocumentModel> GetPrintableListingAsync()
    {
        // The business name comes from the organization's "app" settings; when it is missing or
        // blank, the header is just the subtitle.
        var name = (await settings.GetAsync(session.OrganizationId, "app",
            "business_name"))?.Payload;
        var subtitle = Subtitle;
        var header = string.IsNullOrWhiteSpace(name) ? subtitle : name + " · " + subtitle;
        // Rows print the cell texts exactly as shown on screen, in cell order, so print and screen
        // stay aligned with Columns.
        var rows = Rows.Select(r => (IReadOnlyList<string>)r.Cells.Select(c => c.Text).ToArray()).ToList();
        var columns = Columns;
        // These are the indexes of the total rows: with five rows where rows 2 and 4 are totals,
        // it gives [2, 4]; with none, the table gets null instead of an empty list.
        var totals = Rows.Select((r, i) => (r.IsTotal, i)).Where(x => x.IsTotal).Select(x => x.i).ToList();

        // The block order is fixed: heading, header line, optional intro, indicators, extra block,
        // note, and finally the table.
        var blocks = new List<PrintBlock> { new PrintHeading(Title), new PrintParagraph(header) };
        if (PrintIntro.Length > 0) blocks.Add(new PrintParagraph(PrintIntro));
        if (Kpis.Count > 0)
            blocks.Add(new PrintParagraph(string.Join(
                "   ", Kpis.Select(k => k.Label + ": " + k.Value))));

        // El resumen extra del informe, entre los indicadores y la tabla, rotulado
        // con su título igual que en pantalla.
        if (HasBlock)
        {
            blocks.Add(new PrintParagraph(BlockTitle));
            blocks.Add(new PrintParagraph(string.Join(
                "   ", BlockKpis.Select(k => k.Label + ": " + k.Value))));
        }

        if (Note.Length > 0)
            blocks.Add(new PrintParagraph(Note));
        blocks.Add(new PrintTable(
            // Cabecera y alineación salen del MISMO origen que las columnas de la
            // pantalla: una celda de más desplaza todas las del informe.
            [.. columns.Select(c => c.Header)], rows, null, null,
            [.. columns.Select(c => c.Right ? PrintAlign.Right : PrintAlign.Left)],
            totals.Count > 0 ? totals : null));

        return new PrintDocumentModel(blocks, false);
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task Print()
    {
        // The command's CanExecute only checks permission, so HasRows is checked again here, and
        // an empty report prints nothing.
        if (CanPrint && HasRows)
            printService.Print(await GetPrintableListingAsync(), Title);
    }

    /// <summary>
    /// Export needs both the export permission and at least one row; NotifyShape re-evaluates it
    /// after every result.
    /// </summary>
    private bool CanExportExcel => CanPrint && HasRows;

    /// <summary>
    /// Excel del listado: las cabeceras de las columnas y las filas que describe cada
    /// informe (<see cref="ExportCells"/>), escritas de una vez.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportExcel))]
    private async Task ExportExcel()
    {
        if (!CanExportExcel) return;
        try
        {
            // The suggested name is the report's stem plus the local time down to the minute, for
            // example Stem_yyyyMMdd_HHmm.xlsx.
            var suggested = $"{ExportFileStem}_{LocalDay.Now:yyyyMMdd_HHmm}.xlsx";
            var path = await filePicker.PickFileToSaveAsync("Excel (*.xlsx)|*.xlsx", suggested);
            // A null path means the picker returned no file; the method leaves without writing and
            // without touching ErrorMessage.
            if (path is null) return;

            // Headers and ExportCells come from the same report, so each export row must have one
            // cell per column, in the same order as Headers.
            XlsxWriter.Write(path, Title, Headers, ExportCells());
            ErrorMessage = string.Empty;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any write or picker failure is shown on the page; an OperationCanceledException is
            // not caught here and propagates to the caller.
            ErrorMessage = loc.Get("Str_ReportTable_ExportExcelError") + ": " + ex.Message;
        }
    }

    [RelayCommand]
    private void Back() => navigation.NavigateTo<ReportsHubViewModel>();

    partial void OnSelectedSortChanged(SortOption? value)
    {
        // Sort changes never reload by themselves; a report reorders through SortChanged, and only
        // once it has loaded.
        if (_ready) SortChanged();
    }

    partial void OnDateFromChanged(DateTime? value) => Changed();

    partial void OnDateToChanged(DateTime? value) => Changed();

    partial void OnNoteChanged(string value) => OnPropertyChanged(nameof(HasNote));

    partial void OnBlockTitleChanged(string value) => OnPropertyChanged(nameof(HasBlock));

    public void Dispose()
    {
        _closed = true;
        // Unsubscribing with the same delegate instance that was subscribed detaches this report
        // from location changes; setting it to null makes a second Dispose skip this step.
        if (_placeHandler is not null) locations?.Unsubscribe(_placeHandler);
        _placeHandler = null;
        GC.SuppressFinalize(this);
    }
}
