/*
 * Turns stored customer orders into till actions: loading an order into the POS cart with stock
 * shown per line, recording payments, delivering and cancelling. Each public action first checks
 * the "orders.manage" right and returns false without a message when it is missing. Payment and
 * delivery actions need an open shift, whose id goes with every payment and delivery. All delivery
 * runs through CloseCoreAsync, which takes the shift id and order sequence from its caller and
 * writes the audit line. Payment paths reload the sale after paying and deliver only when it is
 * still open with no balance left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.POS;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>
/// The order actions — load the order into the POS cart, take payment, deliver, cancel — as an
/// injectable service.
/// </summary>
public sealed class OrderActions
{
    /// <summary>
    /// Services are all supplied by the constructor and never replaced, so one instance keeps the
    /// same repositories and session for its whole life.
    /// </summary>
    private readonly Valdarex.POS.Abstractions.ISaleRepository _sales;
    private readonly Valdarex.POS.Abstractions.ISaleService _saleService;
    private readonly Valdarex.Catalog.Abstractions.ICurrencyRepository _currencies;
    private readonly Valdarex.POS.Abstractions.ICurrentRegister _currentRegister;
    private readonly Valdarex.Catalog.Abstractions.IProductRepository _productRepo;
    private readonly Valdarex.Inventory.Abstractions.ILotMovementRepository _lotMovementRepo;
    private readonly Valdarex.Ui.Core.Services.ICartService _cart;
    private readonly Valdarex.Ui.Core.Services.INavigationService _navigation;
    private readonly Valdarex.Ui.Core.Services.IDialogService _dialogs;
    private readonly Valdarex.Ui.Core.Services.ISessionService _session;
    private readonly Valdarex.Audit.Abstractions.IAuditLogger _auditLogger;
    private readonly Valdarex.Ui.Core.Localization.ILocalizationService _loc;
    private readonly Valdarex.Inventory.Abstractions.ILocationRepository _locationRepo;

    /// <summary>
    /// Every dependency is required except locationRepo, which defaults to null when the container
    /// does not supply it.
    /// </summary>
    public OrderActions(
        Valdarex.POS.Abstractions.ISaleRepository sales, Valdarex.POS.Abstractions.ISaleService saleService,
        Valdarex.Catalog.Abstractions.ICurrencyRepository currencies, Valdarex.POS.Abstractions.ICurrentRegister currentRegister,
        Valdarex.Catalog.Abstractions.IProductRepository productRepo,
        Valdarex.Inventory.Abstractions.ILotMovementRepository lotMovementRepo,
        Valdarex.Ui.Core.Services.ICartService cart, Valdarex.Ui.Core.Services.INavigationService navigation,
        Valdarex.Ui.Core.Services.IDialogService dialogs, Valdarex.Ui.Core.Services.ISessionService session,
        Valdarex.Audit.Abstractions.IAuditLogger auditLogger, Valdarex.Ui.Core.Localization.ILocalizationService loc,
        Valdarex.Inventory.Abstractions.ILocationRepository? locationRepo = null)
    {
        _sales = sales;
        _saleService = saleService;
        _currencies = currencies;
        _currentRegister = currentRegister;
        _productRepo = productRepo;
        _lotMovementRepo = lotMovementRepo;
        _cart = cart;
        _navigation = navigation;
        _dialogs = dialogs;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;
        // The null-forgiving operator only quiets the nullability check: the field can still hold
        // null and is handed as it is to PosCartStock.ReadAsync.
        _locationRepo = locationRepo!;
    }

    /// <summary>Checking an order into the cart — edits and settles lean on the same right.</summary>
    public bool HasOrdersManage => _session.Can("orders.manage");

    /// <summary>
    /// Check an order into the POS cart (the sales screen's "Load into order") — then, when
    /// <paramref name="navigate"/>, take the cashier straight to the cart. Items are matched to
    /// their products; one the catalog no longer has keeps its recorded description and price.
    /// <c>false</c> when the user lacks the right or the sale is not found.
    /// </summary>
    public async Task<bool> LoadIntoCartAsync(SaleRow row, bool navigate)
    {
        // A missing right ends the action quietly with false; no dialog is shown.
        if (!HasOrdersManage) return false;
        var sale = await _sales.GetByIdAsync(row.Id);
        if (sale == null) return false;

        // Stock at the till's location, shown beside each line.
        var orgId = _session.OrganizationId;
        var productIds = new List<Guid>();
        // Lines without a product id (free-text lines) are skipped, and Distinct collapses
        // repeats, so two lines of the same product ask for its stock once.
        productIds.AddRange(sale.Items.Where(i => i.ProductId.HasValue).Select(i => i.ProductId!.Value).Distinct());
        // Only the first tuple element, the stock lookup, is used here.
        var (stocks, _, _) = await PosCartStock.ReadAsync(orgId, productIds, _lotMovementRepo, _currentRegister, _locationRepo);

        var currencies = await _currencies.GetAllAsync(_session.OrganizationId);
        // A sale whose currency id matches no organization currency gets an empty code on every
        // line.
        var currencyCode = currencies.FirstOrDefault(c => c.Id == sale.CurrencyId)?.Code ?? string.Empty;

        var lines = new List<CartItem>();
        // Cart lines follow description order rather than stored order; with the default string
        // comparer a null description sorts first.
        foreach (var item in sale.Items.OrderBy(i => i.Description))
        {
            Product? pack = null;
            Product? product = null;
            if (item.PackId.HasValue)
            {
                pack = await _productRepo.GetByIdAsync(item.PackId.Value);
                // The product is loaded only when the pack still points at the line's own product;
                // if the pack is gone or now packs something else, product stays null and the line
                // becomes free text.
                if (pack != null && pack.PackOfProductId == item.ProductId && item.ProductId.HasValue)
                    product = await _productRepo.GetByIdAsync(item.ProductId.Value);
            }
            else if (item.ProductId is { } pid)
            {
                // A product deleted from the catalog comes back null here, which sends the line to
                // the free-text branch.
                product = await _productRepo.GetByIdAsync(pid);
            }

            if (product != null)
            {
                // Stock for the line is looked up for the product, or its pack when there is one,
                // in the map read above.
                var (_, stock) = PosCartStock.For(product, pack, stocks);
                // The recorded unit price is passed rather than the catalog price, and description
                // and quantity are then overwritten from the order line.
                lines.Add(new CartItem(product, pack, item.UnitPrice, stock, currencyCode)
                {
                    Description = item.Description ?? string.Empty,
                    Quantity = item.Quantity,
                });
            }
            else
                lines.Add(new CartItem(item.Description ?? string.Empty, item.Quantity, item.UnitPrice, currencyCode));
        }

        // The target carries the sale id, so the cart edits this order instead of starting a new
        // sale; a sale without a customer gets Guid.Empty.
        _cart.LoadOrder(
            new CartTarget(sale.Id, sale.Sequence, sale.CustomerId ?? Guid.Empty, row.CustomerName, sale.DueDate, sale.Notes, sale.CurrencyId),
            lines);

        // Navigation comes after LoadOrder so the POS screen opens with the lines already in the
        // cart.
        if (navigate) _navigation.NavigateTo<PosViewModel>();
        return true;
    }

    /// <summary>
    /// Settle an order — amount and payment method chosen in a dialog. The order is delivered
    /// when <paramref name="closeAfter"/> or the dialog's deliver switch is set and the balance
    /// is zero.
    /// </summary>
    public async Task<bool> TakePaymentAsync(SaleRow row, bool closeAfter = false)
    {
        if (!HasOrdersManage) return false;
        // The shift is looked up before the dialog because its id goes into the dialog and later
        // into delivery.
        var shift = await _currentRegister.GetOpenShiftAsync(_session.OrganizationId);
        if (shift == null)
        {
            await _dialogs.ConfirmAsync(_loc.Get("Str_Orders_NoShiftTitle"),
                _loc.Get("Str_Orders_NoShiftMessage"), _loc.Get("Str_Common_Accept"));
            return false;
        }

        // canDeliver is the inverse of closeAfter; a null result means the dialog was dismissed
        // and nothing is recorded.
        var result = await _dialogs.ShowOrderPaymentDialogAsync(row, shift.Id, canDeliver: !closeAfter);
        if (result == null) return false;

        foreach (var payment in result.Payments)
        {
            // Payments are saved and audited one at a time, so an exception partway leaves the
            // earlier ones recorded.
            await _saleService.AddPaymentAsync(row.Id, payment);
            await _auditLogger.LogAsync("order.payment", AuditCategory.Data,
                string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Audit_OrderPayment"), payment.Amount, row.Sale.Sequence), "Sale", row.Id);
        }

        // Deliver only when the sale is still open and fully paid.
        bool willClose = result.Deliver || closeAfter;
        if (willClose)
        {
            // The row's sale is a snapshot from before these payments, so the balance must be read
            // again. Example: balance 100, paid 60, Balance is 40, delivery is skipped, and the
            // method still returns true.
            var updated = await _sales.GetByIdAsync(row.Id);
            if (updated is not { IsOpen: true } || updated.Balance > 0) willClose = false;
        }

        // The audit line uses the row's sequence, not one read from the reloaded sale.
        if (willClose) await CloseCoreAsync(row.Id, shift.Id, row.Sale.Sequence);
        return true;
    }

    /// <summary>
    /// Record the given payments on a sale and, when <paramref name="deliver"/> is set and the
    /// balance is cleared, deliver it. Returns the sale reloaded from storage, or <c>null</c>
    /// when it was not delivered.
    /// </summary>
    public async Task<Sale?> ChargeAsync(Guid saleId, int sequence, Guid shiftId,
        IReadOnlyList<CheckoutPaymentLine> payments, bool deliver)
    {
        // Unconfirmed payments are recorded without a confirmation time.
        foreach (var p in payments)
        {
            // Each checkout line becomes a SalePayment for this organization and shift;
            // ConfirmedAt gets the current UTC time only when the line is marked confirmed.
            await _saleService.AddPaymentAsync(saleId, new SalePayment
            {
                OrganizationId = _session.OrganizationId,
                SaleId = saleId, ShiftId = shiftId,
                Method = p.Method, Amount = p.Amount,
                CurrencyId = p.CurrencyId, AppliedRate = p.AppliedRate,
                PaymentAccountId = p.PaymentAccountId,
                Reference = p.Reference, QrReference = p.QrReference,
                ConfirmedAt = p.Confirmed ? DateTime.UtcNow : null,
            });
            await _auditLogger.LogAsync("order.payment", AuditCategory.Data,
                string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Audit_OrderPayment"), p.Amount, sequence), "Sale", saleId);
        }

        // Only a sale still open with no balance left is delivered.
        if (!deliver) return null;
        var updated = await _sales.GetByIdAsync(saleId);
        if (updated is not { IsOpen: true } || updated.Balance > 0) return null;

        await CloseCoreAsync(saleId, shiftId, sequence);
        // The sale is read once more after delivery so the caller gets its delivered state.
        return await _sales.GetByIdAsync(saleId);
    }

    /// <summary>The per-row "Entregar" action: confirm, then deliver — blocked without an open shift.</summary>
    public async Task<bool> CloseAsync(SaleRow row)
    {
        if (!HasOrdersManage) return false;
        // Delivery needs an open shift too; its message differs from the one the payment path
        // shows.
        var shift = await _currentRegister.GetOpenShiftAsync(_session.OrganizationId);
        if (shift == null)
        {
            await _dialogs.ConfirmAsync(_loc.Get("Str_Orders_NoShiftTitle"),
                _loc.Get("Str_Orders_NoShiftDeliverMessage"), _loc.Get("Str_Common_Accept"));
            return false;
        }

        // The prompt shows the row's display number and customer name; declining returns false
        // with nothing changed.
        bool confirmed = await _dialogs.ConfirmAsync(_loc.Get("Str_Orders_ConfirmDeliverTitle"),
            string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Orders_ConfirmDeliverMessage"), row.Number, row.CustomerName), _loc.Get("Str_Orders_Deliver"));
        if (!confirmed) return false;

        // Once confirmed, the sale goes straight to DeliverAsync; this path does no balance check
        // of its own.
        await CloseCoreAsync(row.Id, shift.Id, row.Sale.Sequence);
        return true;
    }

    /// <summary>Deliver the sale and write its audit line — shared by the settle, charge and deliver actions.</summary>
    private async Task CloseCoreAsync(Guid saleId, Guid shiftId, int sequence)
    {
        // The session's user is recorded as the one delivering.
        var closed = await _saleService.DeliverAsync(saleId, shiftId, default, _session.UserId);
        // The audit text takes the order's sequence and the Sequence of the sale returned by
        // DeliverAsync, in that order.
        await _auditLogger.LogAsync("order.delivered", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Audit_OrderDelivered"), sequence, closed.Sequence), "Sale", saleId);
    }

    /// <summary>The per-row "Anular" action: confirm (noting an existing payment's refund), then cancel.</summary>
    public async Task<bool> CancelAsync(SaleRow row)
    {
        if (!HasOrdersManage) return false;
        // When money has already been paid, the prompt includes the paid amount and the row's
        // currency code; otherwise only the order number.
        string message = row.Sale.AmountPaid > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Orders_ConfirmCancelPaidMessage"),
                row.Number, row.Sale.AmountPaid, row.CurrencyCode)
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Orders_ConfirmCancelMessage"), row.Number);
        // The confirm button is shown as destructive, and declining leaves the order untouched.
        if (!await _dialogs.ConfirmAsync(_loc.Get("Str_Orders_ConfirmCancelTitle"), message, _loc.Get("Str_Orders_Cancel"), destructive: true)) return false;

        // The cancelling user and a localized reason are passed with the cancellation, and the
        // audit line follows only after CancelAsync returns.
        await _saleService.CancelAsync(row.Id, _session.UserId, _loc.Get("Str_Orders_CancelledByUser"));
        await _auditLogger.LogAsync("order.cancelled", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_Audit_OrderCancelled"), row.Sale.Sequence), "Sale", row.Id);
        return true;
    }
}
