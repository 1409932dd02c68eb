/*
 * String keys for sorting the daily sales report: day, sales, net, ticket, average and profit.
 */
namespace Valdarex.Ui.Core.Views.Reports;

public static class DailySalesSort
{
    public const string Day = "day";
    public const string Sales = "sales";
    public const string Net = "net";
    public const string Ticket = "ticket";
    public const string Average = "average";
    public const string Profit = "profit";
}
