/*
 * Holds the records the write-off report lists and the rule that orders its stock write-off
 * documents. Apply picks a primary key from the column constant and breaks ties by newest
 * CreatedAt. The caller supplies the reason and place text through lookups, since the document
 * itself only gives cost, lines, beneficiary and date here. The row records carry display strings
 * plus the cancelled flag.
 */
using Valdarex.Inventory.Entities;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>One choice in the filter's reason list.</summary>
/// <param name="Value">The reason group the choice selects.</param>
/// <param name="Label">What the list shows.</param>
public sealed record WriteOffGroupChoice(WriteOffGroup Value, string Label);

/// <summary>
/// One summary line of the write-off report: how many documents, and their quantity and
/// cost, for one key.
/// </summary>
public sealed record WriteOffSummaryLine(string Key, int Documents, string QuantityText, string CostText);

/// <summary>
/// The report grid's shape: one line per document, in the grid's order.
///
/// Holds what the window puts into cells and what the grid's own look depends on
/// (<see cref="IsCancelled"/>, struck through): no ids, no entities.
///
/// Being a record, two rows with the same cells are equal.
/// </summary>
public sealed record WriteOffReportRow(
    string Code,
    string DateText,
    string Reason,
    string Place,
    string Person,
    string QuantityText,
    string CostText,
    bool IsCancelled);

/// <summary>
/// The report's order.
///
/// Framework-free: the window only owns the state (which column the user clicked, which
/// direction) and owns the cells; <see cref="Apply"/> is how each column orders, so the
/// rule is tested without a Window or a database.
/// </summary>
public static class WriteOffReportSort
{
    /// <summary>
    /// sortBy is compared against these exactly. Date is never matched by name: "date", like any
    /// unrecognised key, reaches the default branch.
    /// </summary>
    public const string Date = "date";
    public const string Cost = "cost";
    public const string Quantity = "quantity";
    public const string Reason = "reason";
    public const string Place = "place";
    public const string Person = "person";

    /// <summary>
    /// Orders the (already filtered) documents by the column the user clicked.
    ///
    /// Documents without a person always fall to the bottom of the person column, in
    /// either direction. In every column the most recent document comes first among equal
    /// keys (<c>ThenByDescending</c>). <paramref name="comparer"/> is how two reasons,
    /// places or persons order (current culture, ignoring case, when none is given).
    /// </summary>
    public static IReadOnlyList<StockWriteOff> Apply(
        IEnumerable<StockWriteOff> documents,
        string sortBy,
        bool descending,
        Func<StockWriteOff, string> reasonOf,
        Func<StockWriteOff, string> placeOf,
        IComparer<string>? comparer = null)
    {
        // A constant default is impossible for a comparer instance, so null stands for "current
        // culture, ignoring case".
        comparer ??= StringComparer.CurrentCultureIgnoreCase;

        // The local helpers capture descending and comparer, so each text or number column sets
        // its direction in one place.
        IOrderedEnumerable<StockWriteOff> ByText(Func<StockWriteOff, string> key) => descending
            ? documents.OrderByDescending(key, comparer)
            : documents.OrderBy(key, comparer);

        // Numeric keys use decimal's default ordering and take no comparer.
        IOrderedEnumerable<StockWriteOff> ByNumber(Func<StockWriteOff, decimal> key) => descending
            ? documents.OrderByDescending(key)
            : documents.OrderBy(key);

        // LINQ computes each key once per document, and an empty Lines sums to 0. For Person, the
        // first key is a bool, and false sorts before true, so named documents lead in both
        // directions. Null or whitespace-only beneficiaries go last, with null mapped to empty so
        // the comparer never sees null. For example, Ana, null and Ben sorted descending give Ben,
        // Ana, null.
        var primary = sortBy switch
        {
            Cost     => ByNumber(d => d.TotalCost),
            Quantity => ByNumber(d => d.Lines.Sum(l => l.Quantity)),
            Reason   => ByText(reasonOf),
            Place    => ByText(placeOf),
            Person   => descending
                ? documents.OrderBy(d => string.IsNullOrWhiteSpace(d.Beneficiary))
                    .ThenByDescending(d => d.Beneficiary ?? string.Empty, comparer)
                : documents.OrderBy(d => string.IsNullOrWhiteSpace(d.Beneficiary))
                    .ThenBy(d => d.Beneficiary ?? string.Empty, comparer),
            _ => descending
                ? documents.OrderByDescending(d => d.CreatedAt)
                : documents.OrderBy(d => d.CreatedAt),
        };

        // Equal keys, including two blank beneficiaries, are ordered newest first, and ToList runs
        // the whole ordering once.
        return primary.ThenByDescending(d => d.CreatedAt).ToList();
    }
}
