using System.Collections.Concurrent;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    static readonly HashSet<string> ParametersThatRecalculate = ["VacationPercentInput", "ProductionOverheadPercentInput", "AdminOverheadPercentInput", "DistributionOverheadPercentInput", "OverheadSalarySharePercentInput", "PayrollTaxPercentInput", "SalesTaxPercentInput", "AdjustedUnitPriceInput"];
    // Última pestaña por usuario, en memoria (sticky durante la sesión,
    // no persiste entre reinicios). Claveada por id del usuario con
    // sesión: cada quien recuerda la suya sin pisar la del otro.
    static readonly ConcurrentDictionary<Guid, CostSheetTab> LastTabByUser = new();

    // Estado sticky (como la pestaña de arriba) del plegable de datos
    // generales, por usuario, en memoria.
    static readonly ConcurrentDictionary<Guid, bool> GeneralDataFoldedByUser = new();

    // Plegable de "Lo que falta", mismo esquema que el de arriba
    // (sticky por usuario, en memoria).
    static readonly ConcurrentDictionary<Guid, bool> MissingExpandedByUser = new();

    // Renglones heredados de las partes de un componente.
    List<CostSheetLineRow> InheritedRowsOf(KeyValuePair<Guid, List<ComponentPartItem>> kv)
        => [.. kv.Value.Select(InheritedRowOf)];

    string Format(string resource, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, _loc.Get(resource), args);

    /// <summary>
    /// Busca al firmante por id; si no está en la lista y se conoce su
    /// nombre (p. ej. alguien que hoy está inactivo), lo añade para no
    /// perder su nombre.
    /// </summary>
    SigningUser? ResolveSigner(Guid? id, string? name, string? position)
    {
        if (id is not { } userId)
        {
            return null;
        }

        var existing = Signers.FirstOrDefault(s => s.Id == userId);
        if (existing is not null)
        {
            return existing;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var added = new SigningUser(userId, name, position);
        Signers.Add(added);
        return added;
    }
}
