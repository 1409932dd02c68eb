using Valdarex.Catalog.Entities;
using Valdarex.Licensing;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Autotest del shell y de sus controles comunes, sin que nadie toque la UI.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// La tasa de la ficha ya no está en la pestaña Material: vive en la tarjeta «Datos generales», y el cajón de los
    /// datos generales muestra una sola vez la ayuda que va bajo la caja de la tasa.
    /// </summary>
    private static async Task<string?> RatesLiveInTheHeaderDataAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        var loc = services.GetRequiredService<ILocalizationService>();
        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        vm.Lines.Add(vm.NewLineRow(CostSheetSection.Recipe));
        await vm.WhenIdleAsync();
        vm.CurrentTab = CostSheetTab.Material;

        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            if (!await LaidOutAsync(window, view, 1092, 1000))
                return "the editor never laid out";

            if (FindDescendants<FormTextBox>(view.MaterialPanel)
                    .Count(b => AutomationProperties.GetAutomationId(b).StartsWith("rate:", StringComparison.Ordinal)) > 0)
                return "the Material tab still has a box for the sheet's rate";

            if (FindDescendants<TextBlock>(view.MaterialPanel).Any(t => t.Text == loc.Get("Str_CostSheet_RatesTitle")))
                return "the Material tab still has the card \"" + loc.Get("Str_CostSheet_RatesTitle") + "\"";

            // La tarjeta «Datos generales» resume el tipo de cambio; se mira pasada la animación de entrada de la pestaña.
            if (vm.HasSheetRates)
            {
                vm.CurrentTab = CostSheetTab.Sheet;
                await Task.Delay(150);
                string code = vm.SheetRates[0].Code;
                if (!FindDescendants<TextBlock>(view.GeneralDataCard).Any(t => t.Text.Contains(code, StringComparison.Ordinal)))
                    return "the general-data card does not show the rate of " + code;
            }
        }
        finally
        {
            window.Close();
            vm.Dispose();
        }

        var generalData = new CostSheetParamEditorViewModel("Datos generales", loc);
        generalData.Fields.Add(new ParamField("1 EUR = … CUP", "param:rate:EUR", "800", _ => { }, true, false) { Hint = "Hint-of-the-rate" });
        foreach (string field in new[] { "Capacity", "Name", "Notes" })
            generalData.Fields.Add(new ParamField(field, "param:" + field, "100", _ => { }, true, false));

        var drawer = new CostSheetParamDialogView { DataContext = generalData };
        var drawerWindow = new Window { Content = drawer };
        try
        {
            if (!await LaidOutAsync(drawerWindow, drawer, 480, 900))
                return "the general-data drawer never laid out";

            var hints = FindDescendants<TextBlock>(drawer).Where(t => t.Text == "Hint-of-the-rate").ToList();
            if (hints.Count != 1 || !EffectivelyVisible(hints[0], drawer))
                return "the hint under the rate box is not shown exactly once";

            return null;
        }
        finally
        {
            drawerWindow.Close();
        }
    }

    /// <summary>
    /// Los avisos que se pueden silenciar llevan su botón «No aplica» en la propia lista, sin check box. Marcar el de la mano de obra
    /// pone el chip en la cabecera de Salario, y su X lo quita. Lo silenciado queda plegado bajo «Lo que falta» y «Volver a avisar» lo devuelve.
    /// </summary>
    private static async Task<string?> NotApplicableFromTheGapAndChipAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        var loc = services.GetRequiredService<ILocalizationService>();
        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        vm.Lines.Add(vm.NewLineRow(CostSheetSection.Recipe));
        await vm.WhenIdleAsync();
        vm.CurrentTab = CostSheetTab.Salary;
        vm.MissingExpanded = true;

        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            if (!await LaidOutAsync(window, view, 1092, 1000))
                return "the editor never laid out";

            string label = loc.Get("Str_CostSheet_MissingNotApplicable");
            if (FindDescendants<CheckBox>(view).Count(c => Equals(c.Content, label)) > 0)
                return "a \"No aplica\" check box is still in the editor";

            var gap = vm.Missing.FirstOrDefault(m => m.Silences is not null && m.Section == CostSheetMissingSection.Labor);
            if (gap == null)
                return "the sheet without labour lists no notice a \"No aplica\" mark could silence";

            if (!await WaitUntilAsync(() => NoticeButtons(view, "notapplicable").Count() == vm.Missing.Count(m => m.Silences is not null)))
                return "the list of gaps does not show a \"No aplica\" button on each notice that can be silenced (and only on those)";

            if (view.LaborNotApplicableChip.Visibility != Visibility.Collapsed)
                return "the \"No aplica\" chip shows before the mark is put";

            var button = NoticeButtons(view, "notapplicable").First(b => ReferenceEquals(b.CommandParameter, gap));
            if (!await WaitUntilAsync(() => button.Command != null))
                return "the \"No aplica\" button of the notice is not wired to a command";
            if (!button.Command.CanExecute(button.CommandParameter))
                return "the \"No aplica\" button of the notice cannot run";

            button.Command.Execute(button.CommandParameter);
            await vm.WhenIdleAsync();
            if (!vm.LaborNotApplicable)
                return "the button of the notice did not put the \"No aplica\" mark";
            if (!await WaitUntilAsync(() => view.LaborNotApplicableChip.Visibility == Visibility.Visible))
                return "the mark is on but the chip does not show in the header of Salario";
            if (vm.Missing.Any(m => m.Silences is not null && m.Section == CostSheetMissingSection.Labor))
                return "the silenced notice is still listed";

            // La X del chip quita la marca.
            var clear = view.LaborNotApplicableChip.RemoveButtonForTest;
            if (!await WaitUntilAsync(() => clear.Command != null))
                return "the X of the chip is not wired to a command";

            clear.Command.Execute(clear.CommandParameter);
            await vm.WhenIdleAsync();
            if (vm.LaborNotApplicable)
                return "the X of the chip did not take the mark off";
            if (!await WaitUntilAsync(() => view.LaborNotApplicableChip.Visibility == Visibility.Collapsed))
                return "the chip stays after its X";

            // Un aviso silenciado pasa al grupo plegado de «Lo que falta», sin borde propio.
            var review = vm.Missing.FirstOrDefault(m => m.Silences is not null);
            if (review == null)
                return "no \"Revisar\" notice with a mark to silence";
            if (view.SilencedPanel.Visibility != Visibility.Collapsed)
                return "the silenced group shows with nothing silenced";

            vm.MarkNotApplicableCommand.Execute(review);
            await vm.WhenIdleAsync();
            if (!await WaitUntilAsync(() => vm.Silenced.Count == 1 && view.SilencedPanel.Visibility == Visibility.Visible))
                return "a silenced notice is not listed under \"Lo que falta\"";
            if (vm.SilencedExpanded)
                return "the silenced group starts open (it should start folded)";
            if (view.SilencedPanel.CardBorderForTest.BorderThickness.Left != 0 || view.SilencedPanel.CardBorderForTest.Background != null)
                return "the silenced group draws its own border inside \"Lo que falta\"";

            view.SilencedPanel.IsExpanded = true;
            if (!await WaitUntilAsync(() =>
                {
                    int count = FindDescendants<Button>(view.SilencedList).Count(b => AutomationProperties.GetAutomationId(b) == "notice:warnagain");
                    return count > 0 && count == vm.Silenced.Count;
                }))
                return "the silenced list has no \"Volver a avisar\" button on each notice";

            var back = FindDescendants<Button>(view.SilencedList).First(b => AutomationProperties.GetAutomationId(b) == "notice:warnagain");
            if (!await WaitUntilAsync(() => back.Command != null))
                return "the \"Volver a avisar\" button is not wired";

            back.Command.Execute(back.CommandParameter);
            await vm.WhenIdleAsync();
            if (vm.Silenced.Count != 0)
                return "\"Volver a avisar\" did not bring the notice back";

            return null;
        }
        finally
        {
            window.Close();
            vm.Dispose();
        }
    }

    /// <summary>
    /// El lápiz de la cabecera renombra la ficha desde el cajón de los datos generales, con el foco en el nombre; un nombre en blanco
    /// se rechaza, uno válido llega al título, a la tarjeta «Datos generales» y a su resumen plegado, y una ficha de solo lectura no muestra el lápiz.
    /// </summary>
    private static async Task<string?> RenameFromTheHeaderAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        var loc = services.GetRequiredService<ILocalizationService>();
        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<Valdarex.Ui.Core.Views.CostSheets.CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        vm.Name = "Ficha de prueba";

        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            if (!await LaidOutAsync(window, view, 1092, 1000))
                return "the editor never laid out";

            // Se comprueba el botón (visible y con Command), no su icono.
            if (view.RenameButton.Visibility != Visibility.Visible || view.RenameButton.Command == null)
                return "the pencil next to the name is missing";
            if (string.IsNullOrEmpty(AutomationProperties.GetName(view.RenameButton)))
                return "the pencil has no accessible name";

            // El nombre se ve en el título, en la tarjeta «Datos generales» y al comienzo de su resumen plegado.
            if (view.NameBlock.Text != "Ficha de prueba")
                return "the title does not show the name";

            if (!FindDescendants<TextBlock>(view.GeneralDataCard).Any(t => t.Text == "Ficha de prueba"))
                return "the general-data card does not show the name";
            if (!view.GeneralDataCard.SummaryForTest.Text.StartsWith("Ficha de prueba", StringComparison.Ordinal))
                return "the folded summary does not start with the name";

            // El cajón de los datos generales abre con el foco en el nombre.
            var drawerVm = vm.BuildGeneralDataDrawer("param:name");
            if (drawerVm == null)
                return "the editor built no general-data drawer";
            if (drawerVm.InitialFocusKey != "param:name")
                return "the drawer does not ask for the focus on the name";

            var drawer = new CostSheetParamDialogView { DataContext = drawerVm };
            var drawerWindow = new Window { Content = drawer };
            try
            {
                if (!await LaidOutAsync(drawerWindow, drawer, 480, 900))
                    return "the drawer never laid out";
                if (!await WaitUntilAsync(() => drawer.FocusedBox != null))
                    return "the name box was not found to take the focus";

                var nameBox = drawer.FocusedBox!;
                if (nameBox.ActualHeight <= 0 || nameBox.Visibility != Visibility.Visible)
                    return "the name box is not painted";

                // Debe estar dentro de la sección «Producto» del drawer.
                string productTitle = loc.Get("Str_CostSheet_ColProduct");
                DependencyObject? onTop = nameBox;
                while (onTop != null)
                {
                    if (onTop is FrameworkElement el && el.DataContext is Valdarex.Ui.Core.Views.CostSheets.ParamSection p && p.Title == productTitle)
                        break;
                    onTop = VisualTreeHelper.GetParent(onTop);
                }
                if (onTop == null)
                    return "the name box is not inside the Producto section";

                // Un nombre en blanco no se acepta y el título queda como estaba.
                nameBox.Text = "   ";
                ((System.Windows.Input.ICommand)drawerVm.ConfirmCommand).Execute(null);
                if (string.IsNullOrEmpty(drawerVm.ErrorMessage))
                    return "an empty name was accepted";
                if (view.NameBlock.Text != "Ficha de prueba")
                    return "an empty name reached the title";

                // Un nombre válido cambia el título, la tarjeta y el resumen.
                nameBox.Text = "Otro nombre";
                ((System.Windows.Input.ICommand)drawerVm.ConfirmCommand).Execute(null);
                if (!string.IsNullOrEmpty(drawerVm.ErrorMessage))
                    return "a valid name was refused: " + drawerVm.ErrorMessage;
                if (!await WaitUntilAsync(() => view.NameBlock.Text == "Otro nombre"))
                    return "accepting did not change the title";

                if (view.GeneralDataNameText.Text != "Otro nombre")
                    return "accepting did not change the name on the general-data card";
                if (!view.GeneralDataCard.SummaryForTest.Text.StartsWith("Otro nombre", StringComparison.Ordinal))
                    return "the folded summary kept the old name";
            }
            finally
            {
                drawerWindow.Close();
            }

            // Una ficha de solo lectura no deja renombrar: el lápiz se oculta.
            vm.IsReadOnly = true;
            if (!await WaitUntilAsync(() => view.RenameButton.Visibility == Visibility.Collapsed))
                return "a read-only sheet still shows the pencil";

            return null;
        }
        finally
        {
            window.Close();
            vm.Dispose();
        }
    }

    /// <summary>
    /// Los combos del cajón de una línea abren mostrando el elemento que la línea ya tiene, y elegir un puesto
    /// no toca el nombre de la operación.
    /// </summary>
    private static async Task<string?> LineDrawerCombosShowTheirSelectionAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        var loc = services.GetRequiredService<ILocalizationService>();
        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<Valdarex.Ui.Core.Views.CostSheets.CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        await vm.WhenIdleAsync();

        // Sin unidad en el catálogo, el combo de unidad arrancaría vacío por falta del catálogo y no del combo.
        if (vm.Units.Count == 0)
        {
            vm.Units.Add(new UnitOfMeasure { OrganizationId = Guid.NewGuid(), Name = "Unidad", Abbreviation = "u" });
        }

        var cashier = new Valdarex.Recipes.Entities.JobPosition { Name = "Cajero (self-test)", MonthlySalary = 3000m, MonthlyHours = 190m };
        var baker = new Valdarex.Recipes.Entities.JobPosition { Name = "Panadero (self-test)", MonthlySalary = 3500m, MonthlyHours = 190m };
        vm.Positions.Add(cashier);
        vm.Positions.Add(baker);

        var material = vm.NewLineRow(Valdarex.Ui.Core.Views.CostSheets.CostSheetSection.Recipe);
        material.Description = "Harina";
        material.SelectedUnit = vm.Units[0];

        var operation = vm.NewLineRow(Valdarex.Ui.Core.Views.CostSheets.CostSheetSection.Labor);
        operation.Description = "Hornear";
        operation.SelectedPosition = cashier;

        var expense = vm.NewLineRow(Valdarex.Ui.Core.Views.CostSheets.CostSheetSection.Expense);
        expense.Description = "Corriente";
        expense.SelectedRowChoice = vm.ExpenseRowOptions.First(o => o.Row == Valdarex.Recipes.Enums.OfficialRow.Energy);

        try
        {
            // Cada combo debe abrir con el elemento de su línea, no vacío.
            var drawerCases = new (CostSheetLineRow Row, string Label, object? Expected)[]
            {
                (material, loc.Get("Str_CostSheet_ColUnit"), material.SelectedUnit),
                (operation, loc.Get("Str_CostSheet_LaborPosition"), operation.SelectedPosition),
                (expense, loc.Get("Str_CostSheet_ExpenseRow"), expense.SelectedRowChoice),
            };

            foreach (var (row, label, expected) in drawerCases)
            {
                var drawerVm = new Valdarex.Ui.Core.Views.CostSheets.CostSheetLineEditorViewModel(row, isNew: false, vm, loc);
                var drawer = new CostSheetLineDialogView { DataContext = drawerVm };
                var window = new Window { Content = drawer };
                try
                {
                    if (!await LaidOutAsync(window, drawer, 480, 900))
                        return $"the drawer of \"{row.Description}\" never laid out";

                    var combo = FindDescendants<FormComboBox>(drawer).FirstOrDefault(c => c.Label == label);
                    if (combo == null)
                        return $"the drawer of \"{row.Description}\" has no \"{label}\" combo";

                    if (!await WaitUntilAsync(() => combo.SelectedItem != null))
                        return $"\"{label}\" opens empty on \"{row.Description}\"";

                    if (!Equals(combo.SelectedItem, expected))
                        return $"\"{label}\" opens on another item than the line's";
                    if (combo.IsSearchable && string.IsNullOrEmpty(combo.SearchText))
                        return $"\"{label}\" has its item but shows no text";

                    if (ReferenceEquals(row, operation))
                    {
                        var nameBox = FindDescendants<FormTextBox>(drawer)
                            .First(b => AutomationProperties.GetAutomationId(b) == "line:name");

                        // Elegir un puesto no bloquea ni reescribe el nombre de la operación.
                        drawerVm.Working.SelectedPosition = baker;
                        await Task.Delay(200);
                        if (nameBox.IsReadOnly)
                            return "picking a position made the name of the operation read-only";
                        if (nameBox.Text != "Hornear")
                            return "picking a position replaced the name of the operation";

                        // El puesto elegido desde fuera se muestra en el combo.
                        if (combo.SelectedItem != baker)
                            return "the position picked from outside is not shown";
                    }

                    drawerVm.CancelCommand.Execute(null);
                }
                finally
                {
                    window.Close();
                }
            }

            return null;
        }
        finally
        {
            vm.Positions.Remove(cashier);
            vm.Positions.Remove(baker);
            vm.Dispose();
        }
    }
}
