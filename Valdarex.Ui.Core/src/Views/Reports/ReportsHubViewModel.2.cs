using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// One launcher tile: a localized name, a one-line blurb saying what the report answers,
/// and the command that opens it.
/// </summary>
public sealed record ReportCard(string Title, string Description, IRelayCommand OpenCommand);

/// <summary>
/// Launcher for the read-only report views, as a set of clickable cards. Each report is a
/// separate view opened through the navigation service. Cards the user lacks the permission
/// for are simply not listed.
/// </summary>
public sealed class ReportsHubViewModel
{
    /// <summary>One report, the single place its card's title, one-line blurb, required
    /// permission and destination view model are declared together.</summary>
    private sealed record Entry(string TitleKey, string DescriptionKey, string Permission, System.Type ViewModelType);

    private static readonly Entry[] Catalog =
    {
        new("Str_Reports_Available_Title", "Str_Reports_Available_Description",
            "reports.view", typeof(AvailableProductsViewModel)),
        new("Str_Reports_Control_Title", "Str_Reports_Control_Description",
            "reports.view", typeof(ProductControlViewModel)),
        new("Str_SalesByProduct_Title", "Str_SalesByProduct_Description",
            "reports.view", typeof(SalesByProductViewModel)),
        new("Str_Reports_WriteOff_Title", "Str_Reports_WriteOff_Description",
            "inventory.writeoff", typeof(WriteOffReportViewModel)),
        new("Str_Nav_StockLookup", "Str_Reports_Stock_Description",
            "inventory.view", typeof(Valdarex.Ui.Core.Views.Stock.StockLookupViewModel)),
    };

    public ReportsHubViewModel(Services.ISessionService session, Services.INavigationService navigation, Localization.ILocalizationService loc)
    {
        var cards = new List<ReportCard>();
        cards.AddRange(Catalog
            .Where(e => session.Can(e.Permission))
            .Select(e => new ReportCard(
                loc.Get(e.TitleKey),
                loc.Get(e.DescriptionKey),
                new RelayCommand(() => navigation.NavigateTo(e.ViewModelType)))));
        Cards = new ObservableCollection<ReportCard>(cards);
    }

    public IReadOnlyList<ReportCard> Cards { get; }
    public bool HasCards => Cards.Count > 0;
}
