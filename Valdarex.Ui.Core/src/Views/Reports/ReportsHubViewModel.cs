/*
 * Builds the reports hub's card list from a fixed registry of reports. Each entry names the
 * resource keys for its text, the view model it opens and the permissions it needs. The
 * constructor and the static VisibleReports run the registry through the same per-entry check
 * against the session, so both lists hold the same reports in registry order. The constructor also
 * turns each key into text and wraps each target type in a command that navigates to it.
 */
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Stock;

using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Backs <c>ReportsHubView</c>: a card per report the current user is permitted to view.
/// The report catalogue below is the shell's report registry; adding a report adds a line here.</summary>
public sealed class ReportsHubViewModel
{
  // The shell's report registry: the resource keys for each card's title and description, plus the permission(s)
  // that gate the card.
  private static readonly Entry[] Catalog =
  [
    new("Str_Reports_Available_Title", "Str_Reports_Available_Description", "reports.view", typeof(AvailableProductsViewModel)),
    new("Str_Reports_Control_Title", "Str_Reports_Control_Description", "reports.view", typeof(ProductControlViewModel)),
    new("Str_Reports_Tally_Title", "Str_Reports_Tally_Description", "reports.view", typeof(SalesTallySheetViewModel)),
    new("Str_SalesByProduct_Title", "Str_SalesByProduct_Description", "reports.view", typeof(SalesByProductViewModel)),
    new("Str_SalesByDay_Title", "Str_SalesByDay_Description", "reports.view", typeof(SalesByDayViewModel)),
    new("Str_SalesByHour_Title", "Str_SalesByHour_Description", "reports.view", typeof(SalesByHourViewModel)),
    new("Str_InventoryValue_Title", "Str_InventoryValue_Description", "reports.view", typeof(InventoryValueViewModel), "costs.view"),
    new("Str_PeriodResult_Title", "Str_PeriodResult_Description", "reports.view", typeof(PeriodResultViewModel), "costs.view", "expenses.view"),
    new("Str_Growth_Title", "Str_Growth_Description", "reports.view", typeof(BusinessGrowthViewModel), "costs.view"),
    new("Str_SlowMoving_Title", "Str_SlowMoving_Description", "reports.view", typeof(SlowMovingViewModel)),
    new("Str_Reports_WriteOff_Title", "Str_Reports_WriteOff_Description", "inventory.writeoff", typeof(WriteOffReportViewModel)),
    // Stock Lookup reads inventory.view.
    new("Str_Nav_StockLookup", "Str_Reports_Stock_Description", "inventory.view", typeof(StockLookupViewModel))
  ];

  // Which registry entries the current session may see — the card list's permission logic, exposed for other callers.
  public static IReadOnlyList<(string TitleKey, Type ViewModelType)> VisibleReports(ISessionService session)
  {
    // The list is built at once, so callers get the permissions as they stood at this call.
    return [ .. Catalog.Where(e => e.IsAllowedFor(session)).Select(e => (e.TitleKey, e.ViewModelType)) ];
  }

  public ReportsHubViewModel(ISessionService session, INavigationService navigation, ILocalizationService loc)
  {
    // Filtering, localizing and command creation all happen once here, and Cards never changes
    // afterwards, so a later permission or language change needs a new instance.
    Cards = [ .. Catalog
      .Where(e => e.IsAllowedFor(session))
      .Select(e => new ReportCard(
        loc.Get(e.TitleKey),
        loc.Get(e.DescriptionKey),
        new RelayCommand(() => navigation.NavigateTo(e.ViewModelType)))) ];
  }

  public IReadOnlyList<ReportCard> Cards { get; }

  /// <summary>
  /// False only when no entry passes, which needs the session to lack reports.view,
  /// inventory.writeoff and inventory.view alike.
  /// </summary>
  public bool HasCards => Cards.Count > 0;

  /// <summary>One report-catalogue row: the localized title/description keys, the gating permission (and any extra
  /// permissions a report also requires), and the report view model it opens.</summary>
  private sealed record Entry(string TitleKey, string DescriptionKey, string Permission, Type ViewModelType, params string[] AlsoRequires)
  {
    /// <summary>
    /// Needs the gating permission and every extra one, and with no extras All is true. For the
    /// period-result entry, a session holding reports.view and costs.view but not expenses.view
    /// gets false.
    /// </summary>
    public bool IsAllowedFor(ISessionService session)
      => session.Can(Permission) && AlsoRequires.All(p => session.Can(p));
  }
}
