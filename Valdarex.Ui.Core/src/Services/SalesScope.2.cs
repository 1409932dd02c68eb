namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Which sales records the signed-in person may see:
/// <c>sales.view_all</c> unscoped; else <c>sales.create</c> — a person who
/// rings up sees their own sales only; neither grant, no sales UI at all.
/// </summary>
public static class SalesScope
{
    private const string SeeAllSales = "sales.view_all";
    private const string RingUpSales = "sales.create";

    /// <summary>Whether anything in the sales module is visible at all.</summary>
    public static bool CanSeeSalesHistory(this ISessionService session)
        => session.Can(SeeAllSales) || session.Can(RingUpSales);

    /// <summary>True when the signed-in person is scoped to their own sales.</summary>
    public static bool SeesOwnSalesOnly(this ISessionService session)
        => !session.Can(SeeAllSales) && session.Can(RingUpSales);
}
