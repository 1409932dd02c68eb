using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Inventory;

/// <summary>
/// One row of the per-product movement-history listing. Codes and user names are
/// pre-resolved by the caller, so the row needs no further lookups.
/// </summary>
public record LotMovementRow(
    DateTime CreatedAt,
    string TypeLabel,
    decimal Quantity,
    decimal ResultingStock,
    string LotCode,
    string UserName,
    string? Note);

/// <summary>The per-product movement-history listing dialog.</summary>
public partial class LotMovementHistoryDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _productName;

    public LotMovementHistoryDialogViewModel(IPrintService printService, ILocalizationService loc)
    {
        _printService = printService;
        _loc = loc;
        _productName = string.Empty;
        Movements = new ObservableCollection<LotMovementRow>();
    }

    /// <summary>Raised to close the dialog. The bool is the DialogResult (always true).</summary>
    public event Action<bool>? RequestClose;

    public ObservableCollection<LotMovementRow> Movements { get; }

    /// <summary>Loads the rows: every given movement of the product's lots.</summary>
    public void Initialize(
        string productName,
        IReadOnlyList<LotMovement> movements,
        IReadOnlyDictionary<Guid, string> lotCodesById,
        IReadOnlyDictionary<Guid, string> userNamesById,
        Func<LotMovementType, string> typeLabel)
    {
        ProductName = productName;
        Movements.Clear();
        foreach (var m in movements)
        {
            Movements.Add(new LotMovementRow(
                m.CreatedAt,
                typeLabel(m.Type),
                m.Quantity,
                m.ResultingStock,
                lotCodesById.GetValueOrDefault(m.LotId, "?"),
                userNamesById.GetValueOrDefault(m.UserId, "?"),
                m.Note));
        }
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(true);

    /// <summary>
    /// Builds the headers + cells of the currently loaded history listing — the exact
    /// content the <see cref="Print"/> command hands to the print service.
    /// </summary>
    public (IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows) GetPrintableListing()
    {
        var headers = new[]
        {
            _loc.Get("Str_Reports_ColDate"),
            _loc.Get("Str_Inventory_ColType"),
            _loc.Get("Str_Purchases_Quantity"),
            _loc.Get("Str_Inventory_ColStock"),
            _loc.Get("Str_Inventory_ColLot"),
            _loc.Get("Str_Reports_ColCashier"),
        };
        var rows = Movements
            .Select(m => (IReadOnlyList<string>)new[]
            {
                LocalDay.ToLocal(m.CreatedAt).ToString("dd/MM/yy HH:mm", CultureInfo.CurrentCulture),
                m.TypeLabel,
                CatalogTextFormat.Quantity(m.Quantity, CultureInfo.CurrentCulture),
                CatalogTextFormat.Quantity(m.ResultingStock, CultureInfo.CurrentCulture),
                m.LotCode,
                m.UserName,
            })
            .ToList();
        return (headers, rows);
    }

    [RelayCommand]
    private void Print()
    {
        var (headers, rows) = GetPrintableListing();
        var document = ListingPrintDocumentBuilder.Build(
            ProductName,
            LocalDay.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
            headers,
            rows,
            false);

        _printService.Print(document, _loc.Get("Str_Inventory_HistoryTitle"));
    }
}
