/*
 * Two UI self-tests and a data seeding helper, each returning null on success or a message naming
 * the first failed measurement. The editor test fills a new cost sheet ViewModel with one line in
 * each of three sections and hosts CostSheetEditorView at 1092 and 800 DIP. On every tab it
 * measures the table, its rows and its header columns. The combo test drops down a plain
 * FormComboBox in an off-screen window and checks the popup geometry against the box and its
 * chevron column. Windows and open dropdowns are closed in finally blocks, so an early return
 * still cleans them up.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Graphics;
using Window = Microsoft.UI.Xaml.Window;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Opens the cost sheet editor on its own window at two widths and, on each of its four tabs,
    /// checks that the table has a size, that its rows do not scroll inside it, that every row has
    /// height and no band of air is left under them, and that the header and the rows share one
    /// column grid. Returns null on success.
    /// </summary>
    public static async Task<string?> SelfTestCostSheetEditorSettlesAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var scope = services.CreateScope();

        // The ViewModel is disposed at the end of the method, after both widths have used it.
        using var viewModel = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await viewModel.InitializeForNewStandaloneAsync();

        // One line per section gives the Receta, Salario and Otros gastos tables a row to measure;
        // the Resultado tab takes its rows from OfficialRows.
        foreach (var section in new[] { CostSheetSection.Recipe, CostSheetSection.Labor, CostSheetSection.Expense })
        {
            var line = viewModel.NewLineRow(section);
            line.Description = "Fila " + section;
            viewModel.Lines.Add(line);
        }
        await viewModel.WhenIdleAsync();

        // Each width gets a new view and window, both sharing the one ViewModel; the window is
        // closed in finally even when a check returns early.
        foreach (var width in new[] { 1092d, 800d })
        {
            var view = new CostSheetEditorView { DataContext = viewModel };
            var window = new Window { Content = view };
            try
            {
                // Asks for the given width and a height of 1000 DIP; a false result is reported as
                // the editor never laying out at that width.
                if (!await LaidOutAsync(window, view, width, 1000d))
                    return $"the editor never laid out at {width} DIP";

                var tabs = new (CostSheetTab Tab, string Name, DataTableShell Table)[]
                {
                    (CostSheetTab.Sheet, "Resultado", view.OfficialRowsList),
                    (CostSheetTab.Material, "Receta", view.RecipeList),
                    (CostSheetTab.Salary, "Salario", view.LaborList),
                    (CostSheetTab.Expenses, "Otros gastos", view.ExpenseList),
                };

                foreach (var (tab, name, table) in tabs)
                {
                    // After switching tabs, a fixed 250 ms delay gives the newly shown table time
                    // to lay out before it is measured.
                    viewModel.CurrentTab = tab;
                    await Task.Delay(250);

                    var where = $"{name} at {width} DIP";
                    if (table.ActualHeight <= 0 || table.ActualWidth <= 0)
                        return where + ": the table has no size";

                    // Nested scrolling counts as present if vertical scrolling is enabled at all
                    // or more than 0.5 DIP can be scrolled; the 0.5 allows for rounding.
                    if (table.RowsScrollViewer.VerticalScrollMode != ScrollMode.Disabled ||
                        table.RowsScrollViewer.ScrollableHeight > 0.5)
                        return where + ": the rows scroll inside the table (a nested scroll)";

                    // The row count expected on the tab is picked by the tab's name. A tab with no
                    // rows skips the row, air and column checks, since there is nothing to
                    // measure.
                    int expectedRows = name switch
                    {
                        "Resultado" => viewModel.OfficialRows.Count,
                        "Receta" => viewModel.RecipeTableRows.Count,
                        "Salario" => viewModel.LaborTableRows.Count,
                        "Otros gastos" => viewModel.ExpenseRows.Count,
                        _ => 0,
                    };
                    if (expectedRows == 0)
                        continue;

                    // Only waits for at least one row. Whether all expected rows appeared is
                    // recorded in allRowsShown, and the air check applies only when they did.
                    if (!await WaitUntilAsync(() => FindDescendants<RowButton>(table.RowsRepeater).Count > 0, 2))
                        return $"{where}: shows {FindDescendants<RowButton>(table.RowsRepeater).Count} row(s) and the sheet has {expectedRows}";

                    var rows = FindDescendants<RowButton>(table.RowsRepeater);
                    bool allRowsShown = rows.Count == expectedRows;

                    if (rows.Any(r => r.ActualHeight <= 0))
                        return where + ": a row has height 0";

                    // Air is the table height minus a fixed 44 DIP minus all row heights. For
                    // example, a 200 DIP table with three 40 DIP rows leaves 200 − 44 − 120 = 36
                    // DIP, which fails the 24 DIP limit.
                    double air = table.ActualHeight - 44d - rows.Sum(r => r.ActualHeight);
                    if (allRowsShown && air > 24d)
                        return $"{where}: {air:0} DIP of air around the rows (expected 24 at most)";

                    if (table.ColumnHeaderContent is not Grid header)
                        return where + ": the column header is not a grid";

                    // Takes the first grid in the first row whose column count equals the
                    // header's; the overall width and then every column are compared within 1 DIP.
                    var rowGrid = FindDescendants<Grid>(rows[0])
                        .FirstOrDefault(g => g.ColumnDefinitions.Count == header.ColumnDefinitions.Count);
                    if (rowGrid is null)
                        return where + ": the rows do not have the columns of the header";

                    if (Math.Abs(header.ActualWidth - rowGrid.ActualWidth) > 1d)
                        return $"{where}: header {header.ActualWidth:0} DIP wide, rows {rowGrid.ActualWidth:0}";

                    for (int column = 0; column < header.ColumnDefinitions.Count; column++)
                    {
                        double headerWidth = header.ColumnDefinitions[column].ActualWidth;
                        double rowWidth = rowGrid.ColumnDefinitions[column].ActualWidth;
                        if (Math.Abs(headerWidth - rowWidth) > 1d)
                            return $"{where}: column {column} is {headerWidth:0.#} in the header and {rowWidth:0.#} in the rows";
                    }
                }
            }
            finally
            {
                window.Close();
            }
        }

        return null;
    }

    /// <summary>
    /// Makes sure the signed-in organization has a base currency, a second currency (adding US
    /// dollars when there is none) and a current exchange rate between the two. Returns null on
    /// success.
    /// </summary>
    private static async Task<string?> SeedForeignCurrencyAsync(IServiceProvider services)
    {
        // After the restore attempt, the session must be authenticated, or there is no
        // organization whose currencies can be read.
        RestoreSessionIfNeeded(services);
        var session = services.GetRequiredService<ISessionService>();
        if (!session.IsAuthenticated)
            return "no restorable session - cannot read the organization's currencies";

        using var scope = services.CreateScope();
        var currencies = scope.ServiceProvider.GetRequiredService<ICurrencyRepository>();
        var exchangeRates = scope.ServiceProvider.GetRequiredService<IExchangeRateRepository>();
        var organizationId = session.OrganizationId;

        var all = await currencies.GetAllAsync(organizationId, false);
        var baseCurrency = all.FirstOrDefault(c => c.IsBase);
        if (baseCurrency is null)
            return "the database has no base currency";

        // Any existing non-base currency is used; a US dollar currency is created only when the
        // organization has none.
        var foreignCurrency = all.FirstOrDefault(c => !c.IsBase);
        if (foreignCurrency is null)
        {
            foreignCurrency = new Currency
            {
                OrganizationId = organizationId,
                Code = "USD",
                Name = "US Dollar",
                Symbol = "$",
                Order = 1,
            };
            await currencies.SaveAsync(foreignCurrency);
        }

        // A rate from the foreign currency to the base is saved only when no current one exists,
        // so an existing rate is left untouched.
        if (await exchangeRates.GetCurrentAsync(organizationId, foreignCurrency.Id, baseCurrency.Id) is null)
        {
            await exchangeRates.SaveAsync(new ExchangeRate
            {
                OrganizationId = organizationId,
                CurrencyId = foreignCurrency.Id,
                BaseCurrencyId = baseCurrency.Id,
                Rate = 240m,
            });
        }

        return null;
    }

    /// <summary>
    /// Opens a plain <see cref="FormComboBox"/> on an off-screen window, drops it down and checks
    /// that the platform template computed its dropdown geometry and that the dropdown is no
    /// narrower than the box minus its chevron column and no wider than the box. Returns null on
    /// success.
    /// </summary>
    public static async Task<string?> SelfTestFormComboBoxDropDownAsync()
    {
        // A plain combo with three string items, hosted alone so that nothing else affects its
        // measured width.
        var control = new FormComboBox
        {
            Label = "Marca",
            ItemsSource = new[] { "Ciego Montero", "KDM Gold", "La Prueba" },
        };
        var window = new Window { Content = control };
        try
        {
            // Placed at (-8000, -8000) before activation, so it lays out without showing on the
            // visible desktop.
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.Activate();

            if (!await WaitUntilAsync(() => control.ActualWidth > 0, 2))
                return "the control never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason";

            var comboBox = FindDescendant<ComboBox>(control);
            if (comboBox is null)
                return "no descendant ComboBox was found — the plain combo should have applied the platform's own ComboBox template";

            // The inner finally closes the dropdown before the outer one closes the window.
            comboBox.IsDropDownOpen = true;
            try
            {
                // The result of this wait is not checked; if the popup never opened, the geometry
                // checks below fail instead. The extra 200 ms lets the template settings update.
                await WaitUntilAsync(() => FindNamedElement(comboBox, "Popup") is Popup { IsOpen: true }, 2);
                await Task.Delay(200);

                // All three template settings must be positive; zero on any of them means the
                // dropdown geometry was never computed.
                double openedHeight = comboBox.TemplateSettings.DropDownOpenedHeight;
                double closedHeight = comboBox.TemplateSettings.DropDownClosedHeight;
                double contentMinWidth = comboBox.TemplateSettings.DropDownContentMinWidth;
                if (openedHeight <= 0 || closedHeight <= 0 || contentMinWidth <= 0)
                    return "TemplateSettings.DropDownOpenedHeight/DropDownClosedHeight/" +
                           $"DropDownContentMinWidth are {openedHeight:0.#}/{closedHeight:0.#}/{contentMinWidth:0.#} — the " +
                           "control never computed its own dropdown geometry, so the Popup renders at the XamlRoot's origin instead of under the box";

                // Falls back to 0 when the named Popup is not found, which the range check below
                // then rejects.
                double dropDownWidth = (FindNamedElement(comboBox, "Popup") as Popup)?.ActualWidth ?? 0d;

                if (FindNamedElement(comboBox, "LayoutRoot") is not Grid layoutRoot || layoutRoot.ColumnDefinitions.Count < 2)
                    return "no \"LayoutRoot\" Grid with two columns was found — the lower bound this check needs for the dropdown's width cannot be derived from the template";

                double chevronWidth = layoutRoot.ColumnDefinitions[1].ActualWidth;
                if (chevronWidth <= 0)
                    return "LayoutRoot's second column (the chevron's) measured " +
                           $"{chevronWidth:0.#} DIP — the lower bound this check needs cannot " +
                           "be derived from a column that never laid out";

                // With a 200 DIP box and a 32 DIP chevron column, the popup width must lie in
                // [167.5, 200.5], which is 200 − 32 = 168 and 200, each widened by 0.5.
                double lowerBound = comboBox.ActualWidth - chevronWidth;
                if (dropDownWidth <= 0 || dropDownWidth > comboBox.ActualWidth + 0.5 || dropDownWidth < lowerBound - 0.5)
                    return $"the dropdown's own width ({dropDownWidth:0.#}) does not fall within " +
                           $"[{lowerBound:0.#}, {comboBox.ActualWidth:0.#}] — the box is {comboBox.ActualWidth:0.#} DIP wide and its chevron column is {chevronWidth:0.#} DIP, so the dropdown's content area should be no " +
                           "narrower than the box minus that column, and no wider than the box itself";

                return null;
            }
            finally
            {
                comboBox.IsDropDownOpen = false;
            }
        }
        finally
        {
            window.Close();
        }
    }
}
