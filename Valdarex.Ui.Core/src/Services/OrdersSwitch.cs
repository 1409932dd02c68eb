/*
 * Holds the operator's two order-related flags in memory and combines them with the orders license
 * feature to decide whether the order flow applies. Both flags start true. RefreshAsync refreshes
 * the feature service when it supports that, reads the use_customers and use_orders settings from
 * a short-lived scope, and passes them to Set. Set replaces both flags together and raises Changed
 * once when either differs. IsActive asks the feature service on every read and never touches the
 * settings store.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Licensing.Abstractions;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Tells every view whether the order concept is active right now, re-checking
/// only when the setting changes.
/// </summary>
// <remarks>
// Asking the license server once per <c>IsActive</c> read would put a network
// round trip on every list refresh. The switch holds the answer instead: read
// the seat at launch, and again only when the management screen saves a change.
// </remarks>
public sealed class OrdersSwitch
{
    /// <summary>
    /// Only a scope factory is held, not a settings repository, so each refresh resolves its own
    /// repository and no instance is kept between refreshes.
    /// </summary>
    private readonly IServiceScopeFactory scopes;
    private readonly ISessionService session;
    private readonly IFeatureService features;

    /// <summary>Initialised to recording, the established behaviour.</summary>
    public OrdersSwitch(IServiceScopeFactory scopes, ISessionService session, IFeatureService features)
    {
        this.scopes = scopes;
        this.session = session;
        this.features = features;
        // Until the first RefreshAsync or Set, both flags are true and IsActive depends on the
        // license feature alone. Effective needs all three inputs true: licensed with customers
        // and orders on gives true, but turning customers off alone makes IsActive false even with
        // orders on.
        UseOrders = true;
        UseCustomers = true;
    }

    /// <summary>Whether the operator runs in this configuration's recording flow.</summary>
    public bool UseOrders { get; private set; }

    /// <summary>Whether buyers are registered against sales.</summary>
    public bool UseCustomers { get; private set; }

    /// <summary>
    /// Whether a named buyer can be attached to a sale at all.
    /// </summary>
    /// <remarks>
    /// The single answer shared by <c>NewOrderViewModel</c> and <c>CheckoutViewModel</c>,
    /// which used to carry the same <c>customersEnabled</c> expression each. It
    /// follows <see cref="UseCustomers"/>.
    /// </remarks>
    public bool CustomersEnabled => UseCustomers;

    /// <summary>Raised after <see cref="Set"/> when the mode actually changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Whether the recording flow — tables, numbering, till and kitchen — is in
    /// effect <em>now</em>, combining what the operator chose with what the
    /// server allows.
    /// </summary>
    /// <remarks>
    /// The single answer for every caller that branches on <see cref="UseOrders"/>,
    /// because that flag alone decides nothing about the license. Reading it
    /// directly is what let the two disagree: <c>OrdersSettingsViewModel.Load</c>
    /// used it to decide which controls were visible, while the same class's
    /// <c>Save</c> — like every other caller — also applied <see cref="features"/>.
    /// The switch could therefore read off (numbering hidden, its queries skipped)
    /// while sales kept attaching tables, serving and taking the kitchen branch,
    /// whose queries were the ones still joining on <c>sale_number</c>. The sales
    /// reopened at startup; only those fences the switch had seen.
    /// </remarks>
    public bool IsActive => Effective(features.IsEnabled("orders"), UseCustomers, UseOrders);

    /// <summary>
    /// The combination of a license seat and the operator's choices that decides
    /// whether the order concept applies.
    /// </summary>
    /// <remarks>
    /// Static and pure so the rule that once caused a field bug — and the fix
    /// that relies on it — can be stated in full where it is tested.
    /// </remarks>
    public static bool Effective(bool licensed, bool useCustomers, bool useOrders) =>
        licensed && useCustomers && useOrders;

    /// <summary>
    /// Reads the license seat and the persisted setting.
    /// </summary>
    /// <remarks>
    /// Both, unlike <see cref="Set"/>: the seat comes from the server and may have
    /// changed since launch, which is the whole point of re-reading here. Refreshing
    /// the summary in particular is what brings <c>IsActive</c> in line with what
    /// <see cref="UseOrders"/> is capable of — its only other writers are Settings ▸ Orders,
    /// which refreshes it itself, and first launch, which predates the seat entirely.
    /// </remarks>
    public async Task RefreshAsync()
    {
        // The feature service is refreshed first, so when Set raises Changed, a handler reading
        // IsActive sees the current seat together with the new flags. A feature service without
        // IRefreshableFeatures keeps what it already has.
        if (features is IRefreshableFeatures refreshable)
        {
            await refreshable.RefreshAsync();
        }

        using var scope = scopes.CreateScopeWithSession(session);
        var repo = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        // Both settings are read before either is applied, so Set receives the pair in one call.
        var customers = await repo.GetAsync(
            session.OrganizationId, "app", "use_customers");
        var setting = await repo.GetAsync(
            session.OrganizationId, "app", "use_orders");
        Set(
            PosLineOptions.ParseUseCustomers(customers?.Payload),
            PosLineOptions.ParseUseOrders(setting?.Payload));
    }

    /// <summary>
    /// Applies both flags and, if either differs from the current value,
    /// notifies subscribers.
    /// </summary>
    /// <remarks>
    /// Both at once, as the management screen saves them: notifying once avoids
    /// the intermediate state in which resolution has removed customers but not
    /// yet returned the role that owns them.
    /// </remarks>
    public void Set(bool useCustomers, bool useOrders)
    {
        // Computed before assignment, so applying the same pair twice raises nothing the second
        // time.
        var changed = UseOrders != useOrders || UseCustomers != useCustomers;
        UseCustomers = useCustomers;
        UseOrders = useOrders;

        if (changed)
        {
            // Invoked after both properties are written, so handlers never see one flag new and
            // the other old.
            Changed?.Invoke();
        }
    }
}
