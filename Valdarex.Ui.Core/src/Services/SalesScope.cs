/*
 * Reads sales visibility from two existing permission keys. Both helpers are extensions on the
 * session and read the same two keys, so their answers cannot disagree about which key wins.
 */
namespace Valdarex.Ui.Core.Services;

/// <summary>How much of sales history a user may see.
/// </summary>
/// <remarks>
/// <para>
/// One helper so every surface that reads sales — the reports page and the sales
/// history — applies the SAME rule, and none of them has to know which
/// permissions it is reading.
/// </para>
/// <para>
/// <b>No new permission keys</b>. <c>sales.create</c> is the right you need
/// to ring a sale, so seeing the till you are at is a reading of that same right;
/// <c>sales.view_all</c> is what lets you read what anyone sold.
/// </para>
/// </remarks>
public static class SalesScope
{
    /// <summary>
    /// With view_all a session sees every till, with only create it sees its own, and with neither
    /// it sees none. In that last case SeesOnlyRegisterShift is false as well, so callers must
    /// check CanSeeSalesHistory first.
    /// </summary>
    private const string SeeAllSales = "sales.view_all";
    private const string RingUpSales = "sales.create";

    /// <summary>Whether this session may see sales at all.</summary>
    public static bool CanSeeSalesHistory(this ISessionService session) =>
        session.Can(SeeAllSales) || session.Can(RingUpSales);

    /// <summary>
    /// Whether this session sees only its own till — a cashier — rather than all
    /// of them.
    /// </summary>
    /// <remarks>
    /// A session holding <c>sales.view_all</c> sees everything.
    /// </remarks>
    public static bool SeesOnlyRegisterShift(this ISessionService session) =>
        !session.Can(SeeAllSales) && session.Can(RingUpSales);
}
