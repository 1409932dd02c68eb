using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// El recorrido al publicar una receta que se usa dentro de otras: avisar, pedir
/// confirmación cuando corresponde, actualizar las derivadas y luego ofrecer el PDF de las
/// fichas actualizadas y publicadas en un único documento.
/// </summary>
public sealed class CostSheetCascadeRunner
{
    private readonly ICostSheetRepository _sheets;
    private readonly ICostSheetCalculator _calculator;
    private readonly IDialogService _dialogs;
    private readonly ILocalizationService _loc;
    private readonly Func<CostSheetPrintPreparer> _preparerFactory;
    private readonly IPrintService _printing;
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

    /// <summary>
    /// Recorre toda la cascada hacia arriba a partir de una ficha recién publicada y ofrece
    /// imprimirla. <paramref name="askFirst"/> en <see langword="true"/> avisa antes y deja
    /// saltar la cascada, salvo que
    /// <see cref="CostSheetDefaults.UpdatesComponentsAutomatically"/> indique que se actualiza
    /// sin preguntar.
    /// </summary>
    public async Task<CascadeResult> RunAsync(CostSheet published, CostSheetDefaults defaults, CostMarginFormula formula, bool askFirst)
    {
        var cascade = new CostSheetCascade(_sheets, _calculator, _tags);

        // Una misma ficha puede aparecer por varias rutas: en el aviso se muestran nombres únicos.
        var dependents = await cascade.DependentsAsync(published);
        if (dependents.Count == 0)
            return CascadeResult.None;

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        if (askFirst && !defaults.UpdatesComponentsAutomatically)
        {
            var list = System.Environment.NewLine + string.Join(
                System.Environment.NewLine,
                dependents.Select(d => d.Name).Distinct()
                    .Take(8).Select(n => "- " + n));

            if (!await _dialogs.ConfirmAsync(
                    _loc.Get("Str_CostSheet_PublishDependentsTitle"),
                    string.Format(culture, _loc.Get("Str_CostSheet_PublishDependentsMessage"),
                        dependents.Select(d => d.Name).Distinct().Count(), list),
                    _loc.Get("Str_CostSheet_UpdateNow"), isDanger: false))
            {
                return CascadeResult.None;
            }
        }

        var result = await cascade.UpdateDependentsAsync(published, formula,
            (name, version) => string.Format(culture, _loc.Get("Str_CostSheet_AutoVersionNote"),
                name, version));
        if (!result.Any)
            return result;

        var changes = string.Join(", ", result.Updated.Select(u => u.VersionNumber is { } latest
            ? $"{u.Name} (v{latest})"
            : $"{u.Name} ({_loc.Get("Str_CostSheet_VersionDraft")})"));
        if (await _dialogs.ConfirmAsync(
                _loc.Get("Str_CostSheet_CascadeDoneTitle"),
                string.Format(culture, _loc.Get("Str_CostSheet_CascadeDone"), result.Updated.Count, changes),
                _loc.Get("Str_Common_Print"), isDanger: false))
        {
            await PrintAsync(result.Updated.Where(u => u.IsPublished).Select(u => u.SheetId), formula);
        }

        return result;
    }

    /// <summary>
    /// Arma el PDF —un único documento con todas las fichas indicadas que se pudieron
    /// preparar— y lo entrega al spooler. Se sale en silencio si no queda ninguna: no hay
    /// nada útil que imprimir.
    /// </summary>
    public async Task PrintAsync(IEnumerable<Guid> sheetIds, CostMarginFormula formula)
    {
        var preparer = _preparerFactory();
        var orgId = Guid.Empty;
        var inputs = new List<CostSheetPrintInput>();
        foreach (var id in sheetIds)
        {
            var sheet = await _sheets.GetByIdAsync(id);
            if (sheet is null)
                continue;
            orgId = sheet.OrganizationId;
            try
            {
                inputs.Add(await preparer.PrepareAsync(sheet, orgId, formula));
            }
            catch (InvalidOperationException)
            {
                // Una ficha que no se puede preparar se omite sin abortar el resto.
            }
        }
        if (inputs.Count == 0)
            return;

        _printing.Print(CostSheetPrintDocumentBuilder.BuildMany(inputs, _loc),
            _loc.Get("Str_CostSheet_DialogTitle"));
    }
}
