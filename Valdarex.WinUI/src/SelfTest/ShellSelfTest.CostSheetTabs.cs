using System.Linq.Expressions;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// The cost-sheet editor as the WinUI shell lays it out. Every check is read back off the
/// window, the tabs and the drawer that the user sees — not off the view model alone.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// The header of a cost sheet: the title and the buttons, and the three figures below them.
    /// The figures keep one width each, and the header carries no save button.
    /// </summary>
    private static async Task<string?> HeaderKpisAndButtonsAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        string saveText = services.GetRequiredService<ILocalizationService>().Get("Str_Common_Save");

        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        vm.Name = "Cafe";
        var row = vm.NewLineRow(CostSheetSection.Recipe);
        row.Description = "Insumo";
        vm.Lines.Add(row);
        await vm.WhenIdleAsync();

        // Three window widths.
        foreach (double width in new[] { 800d, 1092d, 1400d })
        {
            var view = new CostSheetEditorView { DataContext = vm };
            var window = new Window { Content = view };
            try
            {
                if (!await LaidOutAsync(window, view, width: width, height: 1000))
                {
                    return $"the editor never laid out at {width} DIP";
                }

                await Task.Delay(400);
                string at = $"at {width} DIP";

                var cards = new[] { view.CostKpi, view.CalculatedKpi, view.SaleKpi };
                double bottomOfHeader = view.HeaderButtonsHost.TransformToVisual(view).TransformPoint(new(0, 0)).Y;
                double topOfTitle = view.NameBlock.TransformToVisual(view).TransformPoint(new(0, 0)).Y;

                foreach (KpiCard card in cards)
                {
                    if (card.ActualWidth <= 0 || card.ActualHeight <= 0)
                    {
                        return $"a figure card has no size {at}";
                    }

                    var p = card.TransformToVisual(view).TransformPoint(new(0, 0));
                    if (p.X < -0.5 || p.X + card.ActualWidth > view.ActualWidth + 0.5)
                    {
                        return $"a figure card is cut {at}";
                    }

                    // The figures sit below the title and the buttons, as in the Excel.
                    if (p.Y < bottomOfHeader + 10)
                    {
                        return $"a figure card is not below the title and the buttons {at}";
                    }
                }

                // Three cards to the same width, whole.
                if (Math.Abs(cards[0].ActualWidth - cards[1].ActualWidth) > 1 ||
                    Math.Abs(cards[1].ActualWidth - cards[2].ActualWidth) > 1)
                {
                    return $"the three figure cards are not equal {at}" +
                        $" ({cards[0].ActualWidth:0}, {cards[1].ActualWidth:0}, {cards[2].ActualWidth:0})";
                }

                if (cards.Any(c => c.Value.Length == 0 || c.Label.Length == 0))
                {
                    return $"a figure card shows no value or label {at}";
                }

                // Title above the buttons.
                if (bottomOfHeader < topOfTitle - 2)
                {
                    return $"the buttons sit above the title {at}";
                }

                // "Guardar" is not a button of the header any more.
                var headerButtons = FindDescendants<Button>(view.HeaderButtons);
                if (view.HeaderOverflow.MenuContent is Panel overflow)
                {
                    headerButtons.AddRange(overflow.Children.OfType<Button>());
                }
                else if (view.HeaderOverflow.MenuContent is Button single)
                {
                    headerButtons.Add(single);
                }

                if (headerButtons.Any(b => b.Command == vm.SaveCommand || b.Content as string == saveText))
                {
                    return $"the header still has a Guardar button {at}";
                }
            }
            finally
            {
                window.Close();
            }
        }

        vm.Dispose();
        return null;
    }

    /// <summary>
    /// The Material table is for recipe lines and nothing else: the utilities of the sheet
    /// live in Gastos generales, so no utility row reaches the Material table, and Material
    /// carries a single table. The purchase cost of the product is not offered on a sheet
    /// that has no product.
    /// </summary>
    private static async Task<string?> UtilitiesLiveInExpensesAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var loc = services.GetRequiredService<ILocalizationService>();

        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        await vm.WhenIdleAsync();
        vm.CurrentTab = CostSheetTab.Material;

        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            if (!await LaidOutAsync(window, view, width: 1092, height: 1400))
            {
                return "the editor never laid out";
            }

            // The Material table draws recipe lines only: no utility name, and one table.
            string utilityName = loc.Get("Str_CostSheet_RowChoice_Fuel");
            if (FindDescendants<TextBlock>(view.MaterialPanel).Any(t => t.Text == utilityName))
            {
                return "Material still lists fuel";
            }
            if (FindDescendants<DataTableShell>(view.MaterialPanel).Count != 1)
            {
                return "Material has more than the recipe table";
            }

            // The purchase cost of the product is not offered on a sheet with no product.
            string purchaseLabel = loc.Get("Str_CostSheet_AddPurchaseCost");
            var purchaseAdd = FindDescendants<Button>(view.MaterialPanel)
                .Where(b => b.Content as string == purchaseLabel)
                .ToList();
            if (purchaseAdd.Any(b => EffectivelyVisible(b, view.MaterialPanel)))
            {
                return "\"+ Costo de compra del producto\" is shown on a sheet with no product";
            }

            return null;
        }
        finally
        {
            window.Close();
            vm.Dispose();
        }
    }

    /// <summary>
    /// Adds the cost-sheet checks to the list the window runs.
    /// </summary>
    private static async Task AddCostSheetTabsChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync(
            "costsheets.tabs-match-the-excel-sheets-and-show-gap-badges",
             () => TabsMatchTheExcelSheetsAsync(services));
        await checkAsync(
            "costsheets.rows-are-read-only-and-open-the-drawer",
             () => RowsAreReadOnlyAndOpenTheDrawerAsync(services));
        await checkAsync(
            "costsheets.price-tab-is-the-table-with-parameters-on-their-rows",
             () => PriceTabIsTheTableAsync(services));
        await checkAsync(
            "costsheets.new-sheet-asks-the-basics-first-then-opens-the-editor",
             () => NewSheetAsksTheBasicsFirstAsync(services));

        await AddCostSheetRatesAndTablesChecksAsync(checkAsync, services);
        await AddCostSheetWizardChecksAsync(checkAsync, services);
    }

    /// <summary>Moves the window where no one can see it, shows it and lays the content out.</summary>
    /// <returns>
    /// False when the content never attached and laid out — the wait times out after a couple of
    /// seconds instead of spinning forever, so one window that never comes up no longer stalls
    /// the whole self-test.
    /// </returns>
    private static async Task<bool> LaidOutAsync(Window window, FrameworkElement view, double width, double height)
    {
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();
        if (!await WaitUntilAsync(() => view.XamlRoot is not null, 2))
        {
            return false;
        }

        double scale = view.XamlRoot!.RasterizationScale;
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(
            (int)(width * scale),
            (int)(height * scale)));

        if (!await WaitUntilAsync(
                () => (FindDescendants<SettingsTabButton>(view).Count == 4 ||
                        FindDescendants<FormTextBox>(view).Count > 3) && view.ActualWidth > 0,
                2))
        {
            return false;
        }

        await Task.Delay(300);
        return true;
    }

    /// <summary>
    /// The four tabs are the four sheets of the Excel («Ficha de precios», «Materiales»,
    /// «Mano de obra y Carga de trabajo», «Gastos generales»), and each one carries the number
    /// of gaps of its own block.
    /// </summary>
    private static async Task<string?> TabsMatchTheExcelSheetsAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var loc = services.GetRequiredService<ILocalizationService>();

        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        vm.Lines.Add(vm.NewLineRow(CostSheetSection.Recipe));
        await vm.WhenIdleAsync();
        vm.CurrentTab = CostSheetTab.Sheet;

        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            if (!await LaidOutAsync(window, view, width: 800, height: 1000))
            {
                return "the editor never laid out";
            }

            var tabs = FindDescendants<SettingsTabButton>(view);
            string[] expected =
            {
                loc.Get("Str_CostSheet_TabSheet"),
                loc.Get("Str_CostSheet_TabMaterial"),
                loc.Get("Str_CostSheet_TabSalary"),
                loc.Get("Str_CostSheet_TabExpenses"),
            };
            if (!tabs.Select(t => t.Label).SequenceEqual(expected))
            {
                return $"the tabs are \"{string.Join("\", \"", tabs.Select(t => t.Label))}\"" +
                    " and not the four sheets of the Excel";
            }

            // Each badge carries the gap count of its own block.
            int[] counts =
            {
                vm.SheetIssueCount,
                vm.RecipeIssueCount,
                vm.LaborIssueCount,
                vm.ExpensesIssueCount,
            };
            for (int i = 0; i < 4; i++)
            {
                if (tabs[i].Badge != counts[i])
                {
                    return $"the badge of \"{expected[i]}\" says {tabs[i].Badge}" +
                        $" and the sheet has {counts[i]} gap(s) there";
                }
            }

            // A new sheet lacks labour and expenses.
            if (counts[2] == 0 || counts[3] == 0)
            {
                return "a sheet without labour or expenses shows no gap on Salario / Otros gastos";
            }

            // A red badge while labour is missing.
            if (!tabs[2].BadgeIsMissing)
            {
                return "the badge of Salario should be red (labour is missing), it is not";
            }

            // Each tab opens its own block.
            var panels = new FrameworkElement[]
            {
                view.SheetPanel, view.MaterialPanel, view.SalaryPanel, view.ExpensesPanel,
            };
            if (!tabs[0].IsActive || panels[0].Visibility != Visibility.Visible)
            {
                return "the sheet does not open on \"Ficha de precios\"";
            }

            for (int i = 0; i < 4; i++)
            {
                tabs[i].Command.Execute(tabs[i].CommandParameter);
                await Task.Delay(150);

                for (int j = 0; j < 4; j++)
                {
                    bool shouldShow = j == i;
                    if ((panels[j].Visibility == Visibility.Visible) != shouldShow)
                    {
                        return $"tab \"{expected[i]}\" is chosen but the panel of" +
                            $" \"{expected[j]}\" is {(j == i ? "hidden" : "shown")}";
                    }
                }

                if (!tabs[i].IsActive)
                {
                    return $"tab \"{expected[i]}\" is chosen but is not marked active";
                }
            }

            // The badge follows the count when what is missing is filled in.
            int before = vm.LaborIssueCount;
            vm.LaborNotApplicable = true;
            await vm.WhenIdleAsync();
            if (vm.LaborIssueCount >= before || tabs[2].Badge != vm.LaborIssueCount)
            {
                return "marking labour \"No aplica\" did not lower the badge of Salario";
            }

            return null;
        }
        finally
        {
            window.Close();
            vm.Dispose();
        }
    }

    /// <summary>
    /// A line on a cost-sheet table is not an editable grid: it shows its values read-only and
    /// the whole row opens its drawer. The drawer carries the boxes a line needs, derives the
    /// unit price from the package, and writes nothing to the line until its «Aceptar» is
    /// pressed.
    /// </summary>
    private static async Task<string?> RowsAreReadOnlyAndOpenTheDrawerAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var loc = services.GetRequiredService<ILocalizationService>();

        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();

        var row = vm.NewLineRow(CostSheetSection.Recipe);
        row.Description = "Crema de avellana";
        vm.Lines.Add(row);
        await vm.WhenIdleAsync();
        vm.CurrentTab = CostSheetTab.Material;

        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            if (!await LaidOutAsync(window, view, width: 800, height: 1000))
            {
                return "the editor never laid out";
            }

            if (!await WaitUntilAsync(
                    () => FindDescendants<RowButton>(view.RecipeList).Count == 1,
                    2))
            {
                return "the Material table does not show the line as one row-button";
            }

            // No box on any of the three tables.
            foreach (FrameworkElement list in new[]
            {
                view.RecipeList.RowsRepeater, view.LaborList.RowsRepeater, view.ExpenseList.RowsRepeater,
            })
            {
                int editable = FindDescendants<FormTextBox>(list).Count +
                    FindDescendants<FormComboBox>(list).Count +
                    FindDescendants<TextBox>(list).Count;
                if (editable > 0)
                {
                    return "a row of a table still carries an editable box (the edit belongs to the drawer)";
                }
            }

            // One tap opens the line's drawer.
            if (!FindDescendants<RowButton>(view.RecipeList).All(b => b.Command == row.OpenCommand))
            {
                return "the row-button does not open the line drawer of its line";
            }
        }
        finally
        {
            window.Close();
        }

        // The drawer carries the boxes a line needs.
        var drawerVm = new CostSheetLineEditorViewModel(row, isNew: false, vm, loc);
        var drawer = new CostSheetLineDialogView { DataContext = drawerVm };
        var drawerWindow = new Window { Content = drawer };
        try
        {
            if (!await LaidOutAsync(drawerWindow, drawer, width: 480, height: 900))
            {
                return "the line drawer never laid out";
            }

            var visible = FindDescendants<FormTextBox>(drawer)
                .Where(b => EffectivelyVisible(b, drawer))
                .Select(b => b.Label)
                .ToList();
            foreach (string key in new[]
            {
                "Str_CostSheet_LineName", "Str_CostSheet_InputsPackagePrice",
                "Str_CostSheet_InputsPackageContent", "Str_CostSheet_ColUnitPrice",
            })
            {
                if (!visible.Contains(loc.Get(key)))
                {
                    return $"the line drawer has no visible box \"{loc.Get(key)}\"";
                }
            }

            // Typing the package reaches the shared binding and derives the price; the line is
            // left alone until «Aceptar».
            var price = FindDescendants<FormTextBox>(drawer).First(b => b.Label == loc.Get("Str_CostSheet_InputsPackagePrice"));
            var content = FindDescendants<FormTextBox>(drawer).First(b => b.Label == loc.Get("Str_CostSheet_InputsPackageContent"));
            price.Text = "4.67";
            content.Text = "425";

            if (!await WaitUntilAsync(
                    () => drawerVm.Working.UnitPrice is > 0m,
                    2))
            {
                return "typing the package price and content did not derive the unit price";
            }

            if (row.UnitPrice is not null || row.PackagePrice is not null)
            {
                return "the drawer changed the line before it was accepted";
            }

            drawerVm.CancelCommand.Execute(null);
            if (row.PackagePrice is not null)
            {
                return "cancelling the drawer still changed the line";
            }

            drawerVm.ConfirmCommand.Execute(null);
            if (row.PackagePrice != 4.67m ||
                row.PackageContent != 425m ||
                row.UnitPrice is not > 0m)
            {
                return "accepting the drawer did not copy the package into the line";
            }

            return null;
        }
        finally
        {
            drawerWindow.Close();
            vm.Dispose();
        }
    }
}
