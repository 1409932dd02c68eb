/*
 * Handles the interactive part after a sheet is published. CostSheetCascade finds the sheets that
 * use it, the user may be asked whether to update them, the cascade updates them, and a second
 * dialog offers to print the new versions. RunAsync returns CascadeResult.None when there are no
 * dependents or the user declines; otherwise it returns the cascade's result. PrintAsync loads
 * each id, prepares its print input with a fresh preparer, and sends every prepared sheet in one
 * document.
 */
using System.Globalization;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Views.CostSheets;

// El tramo de efectos secundarios del publicado de fichas: buscar las fichas que usan la
// que acaba de publicarse (la lógica pura va en CostSheetCascade, en Recipes), ofrecer la
// actualización y, si se acepta, imprimir la cadena.
public sealed class CostSheetCascadeRunner
{
    private readonly ICostSheetRepository _sheets;
    private readonly ICostSheetCalculator _calculator;
    private readonly IDialogService _dialogs;
    private readonly ILocalizationService _loc;
    private readonly Func<CostSheetPrintPreparer> _preparerFactory;
    private readonly IPrintService _printing;
    /// <summary>
    /// Optional; it is passed to CostSheetCascade as given, including null.
    /// </summary>
    private readonly ICostSheetTagRepository? _tags;

    public CostSheetCascadeRunner(
        ICostSheetRepository sheets,
        ICostSheetCalculator calculator,
        IDialogService dialogs,
        ILocalizationService loc,
        Func<CostSheetPrintPreparer> preparerFactory,
        IPrintService printing,
        ICostSheetTagRepository? tags = null)
    {
        _sheets = sheets;
        _calculator = calculator;
        _dialogs = dialogs;
        _loc = loc;
        _preparerFactory = preparerFactory;
        _printing = printing;
        _tags = tags;
    }

    // askFirst: pregunta antes de actualizar las dependientes, salvo que los valores por
    // defecto indiquen actualizar los componentes automáticamente.
    public async Task<CascadeResult> RunAsync(
        CostSheet published,
        CostSheetDefaults defaults,
        CostMarginFormula formula,
        bool askFirst)
    {
        // A new cascade is built for each run from the injected repository, calculator and
        // optional tag repository.
        CostSheetCascade cascade = new(_sheets, _calculator, _tags);
        IReadOnlyList<CostSheet> dependents = await cascade.DependentsAsync(published);
        if (dependents.Count == 0)
        {
            return CascadeResult.None;
        }

        // CurrentCulture para los números de los avisos.
        CultureInfo culture = CultureInfo.CurrentCulture;

        // The prompt appears only when askFirst is true and the defaults do not ask for automatic
        // updates; in every other case the update goes ahead without asking.
        if (askFirst && !defaults.UpdatesComponentsAutomatically)
        {
            // At most eight distinct names are listed, each prefixed with "- ", while the count in
            // the message covers all distinct names: with 11 dependents the message says 11 but
            // lists 8.
            string list = Environment.NewLine + string.Join(
                Environment.NewLine,
                dependents.Select(d => d.Name).Distinct().Take(8).Select(n => "- " + n));
            bool update = await _dialogs.ConfirmAsync(
                _loc.Get("Str_CostSheet_PublishDependentsTitle"),
                string.Format(
                    culture,
                    _loc.Get("Str_CostSheet_PublishDependentsMessage"),
                    dependents.Select(d => d.Name).Distinct().Count(),
                    list),
                _loc.Get("Str_CostSheet_UpdateNow"));
            if (!update)
            {
                return CascadeResult.None;
            }
        }

        // The callback builds the localized note for each automatic version from the sheet name
        // and its version number.
        CascadeResult result = await cascade.UpdateDependentsAsync(
            published,
            formula,
            (name, version) => string.Format(
                culture,
                _loc.Get("Str_CostSheet_AutoVersionNote"),
                name,
                version));
        // When nothing was updated, the run returns without offering to print.
        if (!result.Any)
        {
            return result;
        }

        // Entries with a version number read "Name (vN)"; those without one show the localized
        // draft label instead.
        string descriptions = string.Join(", ", result.Updated.Select(u => u.VersionNumber is int n
            ? $"{u.Name} (v{n})"
            : u.Name + " (" + _loc.Get("Str_CostSheet_VersionDraft") + ")"));
        if (await _dialogs.ConfirmAsync(
            _loc.Get("Str_CostSheet_CascadeDoneTitle"),
            string.Format(culture, _loc.Get("Str_CostSheet_CascadeDone"), result.Updated.Count, descriptions),
            _loc.Get("Str_Common_Print")))
        {
            // Only updates that carry a version number are printed; drafts are listed in the
            // message but not printed.
            await PrintAsync(result.Updated.Where(u => u.VersionNumber is not null).Select(u => u.SheetId), formula);
        }

        return result;
    }

    // Preparación + impresión de la(s) hoja(s) de la cadena.
    public async Task PrintAsync(IEnumerable<Guid> sheetIds, CostMarginFormula formula)
    {
        // The factory gives a fresh preparer for each print call.
        CostSheetPrintPreparer preparer = _preparerFactory();
        Guid fallback = Guid.Empty;
        List<CostSheetPrintInput> inputs = [];
        foreach (Guid id in sheetIds)
        {
            CostSheet? sheet = await _sheets.GetByIdAsync(id);
            // Ids that no longer resolve to a sheet are skipped silently.
            if (sheet is null)
            {
                continue;
            }

            // Each sheet is prepared with its own organization id as the fallback argument.
            fallback = sheet.OrganizationId;
            try
            {
                // A sheet whose preparation throws InvalidOperationException is left out, and the
                // remaining sheets still print.
                inputs.Add(await preparer.PrepareAsync(sheet, fallback, formula, null));
            }
            catch (InvalidOperationException)
            {
                // sin componentes/tasa para alguna versión → se omite: el resto imprime.
            }
        }

        // If no sheet could be prepared, the print service is not called at all.
        if (inputs.Count > 0)
        {
            // All prepared inputs go into a single document, printed under the cost sheet dialog
            // title.
            _printing.Print(CostSheetPrintDocumentBuilder.BuildMany(inputs, _loc), _loc.Get("Str_CostSheet_DialogTitle"));
        }
    }
}
