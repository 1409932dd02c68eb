/*
 * Answers the header's global search. SearchAsync trims the text and returns nothing for an empty
 * query or for an actor who only sees the register's shift. Otherwise it runs up to four group
 * searches in rank order: tickets, products, customers and screens, each gated by a section or
 * permission check. Ticket search first turns the text into clues with the pure ParseTicket, sends
 * them to the sale repository in one query, then narrows by device prefix in memory. Each data
 * group pulls one more row than it shows, or counts its whole list, so it can flag itself
 * truncated, while screens match folded localized names against two static tables and the reports
 * hub.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.Ui.Core.Views.Counts;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Orders;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Transfers;
using Valdarex.Ui.Core.Views.WriteOffs;

namespace Valdarex.Ui.Core.Views.Search;

/// <summary>
/// Backs the global search box of the header: one search engine for the whole
/// app, independent of the screen open. Tickets come first in the results.
///
/// <para><b>Ticket clues.</b> A typed text is read as:</para>
/// <list type="bullet">
///   <item>The full number (<c>9F3A2C-384720495</c>): a device code of 1 to 6
///   hexadecimal characters, a dash, and the sequence.</item>
///   <item>A bare number — 1 to 9 digits — as the sequence.</item>
///   <item>A positive number, when no device code was typed, also as the sale's
///   money total.</item>
///   <item>A run of 6 to 36 hexadecimal characters and dashes that is not a bare
///   number, as a short key.</item>
///   <item>Any text of 4 characters or more, as a reference.</item>
/// </list>
///
/// <para>With a device code, the matches of the same sequence are kept only when
/// their device code starts with it.</para>
/// </summary>
public sealed partial class GlobalSearchService
{
    private readonly ISaleRepository sales;
    private readonly IProductRepository products;
    private readonly ICustomerRepository customers;
    private readonly ILotMovementRepository movements;
    private readonly ICurrencyRepository currencies;
    private readonly ICatalogPriceResolver priceResolver;
    /// <summary>
    /// Read on every search, not cached. It supplies the organization id, the user id for own-sales
    /// scoping and the permission checks that gate the ticket and product groups.
    /// </summary>
    private readonly ISessionService session;
    private readonly ILocalizationService localization;

    /// <summary>Results shown per group. The dropdown is short by design.</summary>
    public const int PerGroup = 5;

    /// <summary>
    /// The shortest text that searches data. Shorter (0 or 1 character) only
    /// browses screens, unless the search is forced.
    /// </summary>
    public const int MinQueryLength = 2;

    /// <summary>
    /// How many matches to pull when a device prefix must then narrow them. The
    /// prefix cannot travel in the query, so it filters a larger pull.
    /// </summary>
    private const int DevicePrefixFetch = 60;

    public GlobalSearchService(
        ISaleRepository saleRepo,
        IProductRepository productRepo,
        ICustomerRepository customerRepo,
        ILotMovementRepository movementRepo,
        ICurrencyRepository currencyRepo,
        ICatalogPriceResolver priceResolver,
        ISessionService session,
        ILocalizationService loc)
    {
        this.sales = saleRepo;
        this.products = productRepo;
        this.customers = customerRepo;
        this.movements = movementRepo;
        this.currencies = currencyRepo;
        this.priceResolver = priceResolver;
        this.session = session;
        this.localization = loc;
    }

    /// <summary>
    /// Searches tickets, products, customers and screen names for <paramref name="text"/>.
    ///
    /// <para><paramref name="force"/> is the Enter path: search even below
    /// <see cref="MinQueryLength"/>. An actor who only sees the register's shift
    /// gets no results at all.</para>
    /// </summary>
    public async Task<GlobalSearchResult> SearchAsync(string text, SearchContext context, CancellationToken ct = default, bool force = false)
    {
        // A null text is treated as empty, and trimming means a query of only spaces also takes
        // the empty path below.
        string query = (text ?? string.Empty).Trim();
        // Both cases return a result with no groups, but the trimmed query is still passed back
        // with it.
        if (query.Length == 0 || SalesScope.SeesOnlyRegisterShift(session))
            return new GlobalSearchResult(query, Array.Empty<SearchGroup>());

        var groups = new List<SearchGroup>();

        // Below the minimum only the screens answer, unless the search was forced.
        if (query.Length < MinQueryLength && !force)
        {
            // With one character only the screen names are matched. No repository is touched on
            // this path, so typing a first letter costs no database round trip.
            SearchGroup? screens = SearchScreens(query, context);
            if (screens is not null) groups.Add(screens);
            return new GlobalSearchResult(query, groups);
        }

        // Rank order: tickets → products → customers → screens. Each group is
        // searched only when the actor may open what it finds.
        bool hasReports = context.SectionAllowed("reports");

        SearchGroup? tickets;
        if (hasReports)
        {
            // Ticket access hangs on the reports section rather than a sales permission. A null
            // group means no match and is simply not added, so groups only ever holds non-empty
            // groups.
            tickets = await SearchTicketsAsync(query, ct);
            if (tickets is not null) groups.Add(tickets);
        }

        // Checked between groups so a cancelled search stops before the next repository call
        // instead of running the remaining queries.
        ct.ThrowIfCancellationRequested();
        // Either permission opens the product group. Catalog viewers and sellers both need to find
        // products, and CanViewAll (the catalog link) later separates the two.
        bool canCatalog = session.Can("catalog.view") || session.Can("sales.create");
        if (canCatalog)
        {
            SearchGroup? productGroup = await SearchProductsAsync(query, context, ct);
            if (productGroup is not null) groups.Add(productGroup);
        }

        ct.ThrowIfCancellationRequested();
        // Customers use the tab key of the customers area, the same "tab:" form that SearchScreens
        // builds for TabScreens.
        bool canCustomers = context.SectionAllowed("tab:clientes");
        if (canCustomers)
        {
            SearchGroup? customerGroup = await SearchCustomersAsync(query, ct);
            if (customerGroup is not null) groups.Add(customerGroup);
        }

        // Screens last: they are the lowest-ranked group.
        SearchGroup? screenGroup = SearchScreens(query, context);
        if (screenGroup is not null) groups.Add(screenGroup);

        // Groups come back in the order they were added, so the caller can render them as they
        // arrive without sorting.
        return new GlobalSearchResult(query, groups);
    }

    /// <summary>
    /// The full ticket number: 1 to 6 hexadecimal characters, a dash, then the sequence.
    /// </summary>
    [GeneratedRegex(@"^([0-9A-Fa-f]{1,6})-([0-9]{1,9})$")]
    private static partial Regex FullNumber();

    /// <summary>A bare 1–9 digit run: the sequence without a device code.</summary>
    [GeneratedRegex(@"^[0-9]{1,9}$")]
    private static partial Regex BareSequence();

    /// <summary>Short key shape: 6 to 36 hexadecimal characters and dashes.</summary>
    [GeneratedRegex(@"^[0-9a-fA-F-]{6,36}$")]
    private static partial Regex KeyLike();

    /// <summary>How a typed ticket clue was interpreted (see <see cref="SearchAsync"/>).</summary>
    internal sealed record TicketClues(
        int? Sequence,
        string? DevicePrefix,
        string? ShortKey,
        decimal? Amount,
        string? Reference);

    /// <summary>
    /// Decides how a ticket <paramref name="text"/> reads. Pure on purpose, so it
    /// is testable without a database.
    /// </summary>
    internal static TicketClues ParseTicket(string text)
    {
        // The caller already trims, but ParseTicket is also called directly (tests, other paths),
        // so it trims again.
        string trimmed = text.Trim();
        int? sequence = null;
        string? prefix = null;
        // Example: "9f3a2c-384720495" gives sequence 384720495 and prefix "9F3A2C". The prefix is
        // uppercased so the later StartsWith, which is ordinal and case-sensitive, compares one
        // fixed case. A zero sequence such as "AB-0" fails the > 0 test and leaves both sequence
        // and prefix unset.
        if (FullNumber().Match(trimmed) is { Success: true } full
            && int.TryParse(full.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int fullSequence) && fullSequence > 0)
        {
            sequence = fullSequence;
            prefix = full.Groups[1].Value.ToUpperInvariant();
        }
        // No dash: a bare run that fits the sequence is the sequence. A wider one is
        // plainly not a sequence (a sale number has at most 9 digits).
        else if (BareSequence().IsMatch(trimmed)
            && int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out int bareSequence)
            && bareSequence > 0)
        {
            // Nine digits at most is below int.MaxValue, so TryParse only fails for text the regex
            // rejects. NumberStyles.None also refuses signs and inner spaces, so "-5" or "+5" is
            // never a sequence.
            sequence = bareSequence;
        }

        // The amount is a second reading of the same characters, tried only when
        // no device code was typed.
        decimal? amount = null;
        // With a device code the text cannot be a money total, so the amount is skipped. Example:
        // "1250" becomes sequence 1250 and also amount 1250 when DecimalInput accepts it, and the
        // repository then matches either.
        if (prefix is null && Valdarex.Ui.Core.Formatting.DecimalInput.TryParse(trimmed, out decimal parsedAmount) && parsedAmount > 0)
            amount = parsedAmount;

        string? shortKey = null;
        // A bare digit run is excluded so "123456" is read only as a sequence and amount, not as a
        // key. A full number such as "ABCDEF-1" also matches KeyLike, but its prefix keeps it from
        // becoming a key. Example: "abc123" becomes shortKey "abc123".
        if (prefix is null && trimmed.Length >= 6 && KeyLike().IsMatch(trimmed) && !BareSequence().IsMatch(trimmed))
            shortKey = trimmed.ToLowerInvariant();

        // The reference is the trimmed text as typed, without any case change, and it is set
        // alongside any other clue, so one query can match on several fields.
        string? reference = trimmed.Length >= 4 ? trimmed : null;
        return new TicketClues(sequence, prefix, shortKey, amount, reference);
    }

    /// <summary>
    /// True when <paramref name="text"/> is a full ticket number: a device code,
    /// a dash and the sequence.
    /// </summary>
    public static bool IsFullTicketNumber(string text) => FullNumber().IsMatch(text.Trim());

    /// <summary>
    /// Returns null when nothing matches, so SearchAsync adds no empty ticket group.
    /// </summary>
    private async Task<SearchGroup?> SearchTicketsAsync(string query, CancellationToken ct)
    {
        TicketClues clues = ParseTicket(query);
        // Scoped to own sales without the permission.
        Guid? scope = session.Can("sales.view_all") ? null : session.UserId;

        // A device prefix cannot travel in the query, so it filters a larger pull.
        int take = clues.DevicePrefix is null ? PerGroup + 1 : DevicePrefixFetch;
        // All clues go in one query object, and scope limits the results to the user's own sales
        // when it holds the user id.
        IEnumerable<Sale> found = await sales.SearchAsync(
            session.OrganizationId,
            new SaleSearchQuery(clues.Sequence, clues.ShortKey, clues.Amount, clues.Reference, scope),
            take, ct);

        // Only tickets with the typed sequence are tested against the prefix. Tickets found by the
        // reference are kept whatever their device, because amount and key are always null when a
        // prefix was typed.
        if (clues.DevicePrefix is { } prefix)
        {
            found = found.Where(s =>
                // The prefix decides between tickets agreeing on the sequence.
                s.Sequence != clues.Sequence
                || SalePresentation.DeviceCode(s.DeviceId).StartsWith(prefix, StringComparison.Ordinal));
        }

        // Materialised once, because the deferred Where would otherwise run again for both Count
        // and Take.
        var list = found.ToList();
        if (list.Count == 0) return null;

        // A missing base currency leaves the code empty, and the Trim on the amount text then
        // drops the trailing space.
        Currency? currency = await currencies.GetBaseAsync(session.OrganizationId, ct);
        string baseCode = currency?.Code ?? string.Empty;

        // Example with PerGroup 5: six fetched tickets show five, and the group is flagged
        // truncated because the sixth exists. With a prefix, truncation is judged on the filtered
        // list out of up to 60 rows.
        var results = list.Take(PerGroup).Select(s => new SearchResult(
            SearchGroupKind.Tickets, s.Id,
            SalePresentation.NumberWithMarks(s, localization),
            LocalDay.ToLocal(s.CreatedAt).ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture) + " · " + StateText(s),
            (s.Total.ToString("N2", CultureInfo.CurrentCulture) + " " + baseCode).Trim()))
            .ToList();

        // HasMore compares the whole materialised list, not the five shown rows.
        return new SearchGroup(SearchGroupKind.Tickets, localization.Get("Str_Search_Group_Tickets"),
            results, HasMore: list.Count > PerGroup, CanViewAll: false);
    }

    /// <summary>
    /// The ticket's present state: delivered, cancelled, or still an order.
    /// </summary>
    private string StateText(Sale sale) => sale.Fulfilment switch
    {
        SaleFulfilment.Delivered => localization.Get("Str_Search_StateDelivered"),
        SaleFulfilment.Cancelled => localization.Get("Str_Search_StateCancelled"),
        _ => localization.Get("Str_Search_StateOrder"),
    };

    private async Task<SearchGroup?> SearchProductsAsync(string query, SearchContext context, CancellationToken ct)
    {
        Guid orgId = session.OrganizationId;

        // The search page may leave out a product whose barcode is exactly the
        // query. Resolve the exact barcode when the page lacks it, and lead with it.
        var found = (await products.SearchAsync(orgId, query, ct: ct, take: PerGroup + 1)).ToList();

        // The barcode comparison ignores case, so "abc123" and "ABC123" both count as exact.
        bool hasExact = found.Any(p => string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase));
        if (!hasExact)
        {
            // The extra lookup runs only when the page lacks an exact hit, and an inactive product
            // found this way is dropped.
            Product? exact = await products.GetByBarcodeAsync(orgId, query, ct);
            if (exact is not null && exact.Active)
                found.Insert(0, exact);
        }

        // found can reach PerGroup + 2 items when an exact barcode is inserted into a full page,
        // which still makes the group truncated.
        if (found.Count == 0) return null;

        // Exact barcode matches sort first. OrderByDescending is stable, so the other products
        // keep the order the repository gave them.
        var ordered = found.OrderByDescending(p => string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase)).ToList();
        var page = ordered.Take(PerGroup).ToList();
        var productIds = page.Select(p => p.Id).ToList();

        // On hand at the active location only.
        IReadOnlyDictionary<Guid, decimal> stock = await ProductStock.SumForAsync(movements, orgId, page, context.LocationId, ct);

        // Price in the base currency, as the catalogue price resolver gives it.
        Currency? baseCurrency = await currencies.GetBaseAsync(orgId, ct);
        // With no base currency no prices are resolved and every row shows an empty price.
        Dictionary<Guid, decimal> prices = baseCurrency is null
            ? new Dictionary<Guid, decimal>()
            : (await priceResolver.ResolveManyAsync(orgId, productIds, baseCurrency, ct))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

        var results = page.Select(p =>
        {
            // Stock is shown with its unit of measure, and only for a product that
            // actually moves stock.
            var detail = new List<string>();
            if (!string.IsNullOrWhiteSpace(p.Barcode)) detail.Add(p.Barcode);
            if (p.TracksStock)
            {
                // A product with no movements at this location reads as zero through
                // GetValueOrDefault.
                string amount = CatalogTextFormat.Quantity(stock.GetValueOrDefault(p.Id), CultureInfo.CurrentCulture);
                detail.Add(string.Format(CultureInfo.CurrentCulture, localization.Get("Str_Search_Stock"), amount));
            }
            // prices has entries only when baseCurrency was found, so the null-forgiving access
            // holds. A zero or negative price shows as empty, never as 0.00.
            string price = prices.TryGetValue(p.Id, out decimal cost) && cost > 0
                ? cost.ToString("N2", CultureInfo.CurrentCulture) + " " + baseCurrency!.Code
                : string.Empty;
            return new SearchResult(SearchGroupKind.Products, p.Id, p.Name,
                string.Join(" · ", detail), price, ExactMatch: string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase));
        }).ToList();

        // A seller without catalog.view still sees products, but the group offers no "view all" link
        // into the catalog.
        return new SearchGroup(SearchGroupKind.Products, localization.Get("Str_Search_Group_Products"),
            results, HasMore: ordered.Count > PerGroup, CanViewAll: session.Can("catalog.view"));
    }

    private async Task<SearchGroup?> SearchCustomersAsync(string query, CancellationToken ct)
    {
        // The customer repository takes no limit, so the whole match list is counted for
        // truncation and then cut to PerGroup.
        IReadOnlyList<Customer> found = await customers.SearchAsync(session.OrganizationId, query, ct);
        if (found.Count == 0) return null;

        // A null phone becomes an empty detail line, and customers never carry an amount.
        var results = found.Take(PerGroup)
            .Select(c => new SearchResult(SearchGroupKind.Customers, c.Id, c.Name, c.Phone ?? string.Empty, "")).ToList();
        return new SearchGroup(SearchGroupKind.Customers, localization.Get("Str_Search_Group_Customers"),
            results, HasMore: found.Count > PerGroup, CanViewAll: true);
    }

    /// <summary>Screens the shell can take over the content area with.</summary>
    private static readonly IReadOnlyDictionary<string, (string NameKey, Type Screen)> SectionScreens =
        new Dictionary<string, (string, Type)>
        {
            // Keys must equal ShellMenu section keys, because SearchScreens looks them up by
            // section.Key. A section missing here is never offered, even when it is allowed.
            ["dashboard"] = ("Str_Nav_Dashboard", typeof(DashboardViewModel)),
            ["pos"] = ("Str_Nav_POS", typeof(PosViewModel)),
            ["reports"] = ("Str_Nav_Reports", typeof(ReportsViewModel)),
            ["reports-hub"] = ("Str_Nav_ReportsHub", typeof(ReportsHubViewModel)),
            ["inventory"] = ("Str_Nav_Inventory", typeof(ProductCatalogViewModel)),
            ["customers"] = ("Str_Nav_Customers", typeof(CustomersViewModel)),
            ["costsheets"] = ("Str_Nav_CostSheets", typeof(CostSheetsViewModel)),
            ["nomenclators"] = ("Str_Nav_Nomenclators", typeof(NomencladoresViewModel)),
            ["settings"] = ("Str_Nav_Settings", typeof(SettingsViewModel)),
        };

    /// <summary>The sub-sections a menu section can open, found by their own name.</summary>
    private static readonly IReadOnlyList<(string Key, string NameKey, Type Screen)> TabScreens = new[]
    {
        ("productos", "Str_Nav_Catalog", typeof(ProductCatalogViewModel)),
        ("compras", "Str_Nav_Purchases", typeof(PurchasesViewModel)),
        ("traspasos", "Str_Nav_Transfers", typeof(TransfersViewModel)),
        ("salidas", "Str_Nav_WriteOff", typeof(StockWriteOffViewModel)),
        ("elaboracion", "Str_Nav_Production", typeof(StockProductionViewModel)),
        ("conteo", "Str_Nav_Count", typeof(StockCountViewModel)),
        ("pedidos", "Str_Nav_Orders", typeof(OrdersViewModel)),
    };

    /// <remarks>Matches the typed text against the names of the menu sections,
    /// their tabs and the reports of the hub that the actor may open.</remarks>
    private SearchGroup? SearchScreens(string query, SearchContext context)
    {
        // The query is already non-empty, but folding can empty it. A lone combining accent, for
        // example, is stripped away, so an empty needle answers with no screens rather than
        // matching every name.
        string needle = Fold(query);
        if (needle.Length == 0) return null;

        var matches = new List<SearchResult>();

        // Iterating ShellMenu.Sections keeps results in menu order, with sections before tabs and
        // tabs before reports.
        foreach (ShellMenu.Section section in ShellMenu.Sections)
        {
            if (section.Hidden) continue;
            if (!context.SectionAllowed(section.Key)) continue;
            // Hidden or disallowed sections are dropped before localization, so the actor never
            // sees a screen they cannot open.
            if (!SectionScreens.TryGetValue(section.Key, out (string NameKey, Type Screen) entry)) continue;

            string name = localization.Get(entry.NameKey);
            if (!Fold(name).Contains(needle, StringComparison.Ordinal)) continue;

            matches.Add(new SearchResult(SearchGroupKind.Screens, Guid.Empty, name,
                string.Empty, string.Empty, Screen: entry.Screen));
        }

        foreach ((string key, string nameKey, Type screen) in TabScreens)
        {
            // Tab permissions use the "tab:" prefix plus the key as it stands, the same form
            // SearchAsync uses for "tab:clientes".
            if (!context.SectionAllowed("tab:" + key)) continue;

            string name = localization.Get(nameKey);
            if (!Fold(name).Contains(needle, StringComparison.Ordinal)) continue;

            matches.Add(new SearchResult(SearchGroupKind.Screens, Guid.Empty, name,
                string.Empty, string.Empty, Screen: screen));
        }

        // Reports are listed only to actors who may open the hub, and each carries the hub's name
        // as its detail line.
        if (context.SectionAllowed("reports-hub"))
        {
            foreach ((string title, Type screen) in ReportsHubViewModel.VisibleReports(session))
            {
                string name = localization.Get(title);
                if (!Fold(name).Contains(needle, StringComparison.Ordinal)) continue;
                // This check applies only to reports. A section and a tab sharing a screen type
                // can both appear when both names match.
                if (matches.Any(r => r.Screen == screen)) continue;

                matches.Add(new SearchResult(SearchGroupKind.Screens, Guid.Empty, name,
                    localization.Get("Str_Nav_ReportsHub"), string.Empty, Screen: screen));
            }
        }

        // A report already listed as a section or tab is not listed twice.
        if (matches.Count == 0) return null;

        // Every match is collected before cutting to PerGroup, so truncation reflects all matching
        // screens.
        return new SearchGroup(
            SearchGroupKind.Screens,
            localization.Get("Str_Search_Group_Screens"),
            matches.Take(PerGroup).ToList(),
            HasMore: matches.Count > PerGroup, CanViewAll: false);
    }

    /// <summary>
    /// Case- and accent-insensitive form of <paramref name="text"/>, for matching
    /// typed words against screen names without a culture-specific comparer in
    /// every call site.
    /// </summary>
    public static string Fold(string text)
    {
        // FormD splits accented letters into a base letter plus combining marks. Example: "Café"
        // becomes "Cafe" followed by a combining acute accent.
        string decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            // Dropping NonSpacingMark characters removes the accents, so "Café" is left as "Cafe".
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        }
        // Recomposing, lowering with the invariant culture and trimming make "  Café " and "cafe"
        // fold to the same "cafe".
        return builder.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant().Trim();
    }
}
