/*
 * Sets up a POS scenario on top of an InventoryWorld. It reuses that world's organization and
 * user, puts a register at its store into PosFakes, and opens a shift on that register. Tests
 * build sales with NewSale, attach payments with Pay and hand them to the SaleService from
 * Sales(), which reads POS rows from Db and stock rows from Stock.Db.
 */
using Valdarex.Inventory.Entities;
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Tests.Inventory;

namespace Valdarex.Tests.POS;

/// <summary>
/// One organization (the inventory world's store and warehouse) with a register at the store and
/// an open shift that counted 100 of the base currency and 10 of a second one at its opening.
/// </summary>
internal sealed class PosWorld
{
    public InventoryWorld Stock { get; } = new();
    public PosFakes Db { get; } = new();
    /// <summary>
    /// Both currency ids are random for each world and nothing else defines the currencies, so only
    /// their identity and the rates passed to Pay matter.
    /// </summary>
    public Guid Base { get; } = Guid.NewGuid();
    public Guid Usd { get; } = Guid.NewGuid();
    public CashRegister Register { get; }
    public Shift Shift { get; }

    public Guid Org => Stock.Org;
    public Guid User => Stock.User;

    public PosWorld()
    {
        Register = new CashRegister { OrganizationId = Org, LocationId = Stock.Store.Id, Name = "Caja 1" };
        Db.Registers.Add(Register);
        Shift = new Shift { OrganizationId = Org, CashRegisterId = Register.Id, UserId = User, Status = ShiftStatus.Open };
        Shift.CashCounts.Add(new ShiftCashCount { ShiftId = Shift.Id, CurrencyId = Base, InitialAmount = 100m });
        Shift.CashCounts.Add(new ShiftCashCount { ShiftId = Shift.Id, CurrencyId = Usd, InitialAmount = 10m });
        Db.Shifts.Add(Shift);
    }

    /// <summary>
    /// Each call returns a new service over the same Db and Stock.Db, so services made from one
    /// world share all their rows.
    /// </summary>
    public SaleService Sales()
        => new(Db, Db, Stock.Db, Stock.Db, Db, Db, Db, Stock.Db);

    /// <summary>A sale in the base currency, registered in the shift, of one product line.</summary>
    public Sale NewSale(decimal total, Guid productId, decimal quantity, decimal unitsPerItem = 1m,
        SaleFulfilment fulfilment = SaleFulfilment.Delivered)
        => new()
        {
            OrganizationId = Org,
            RegisteredInShiftId = Shift.Id,
            CreatedByUserId = User,
            CurrencyId = Base,
            AppliedExchangeRate = 1m,
            Total = total,
            Fulfilment = fulfilment,
            Items = [new SaleItem { ProductId = productId, Quantity = quantity, UnitsPerItem = unitsPerItem, UnitPrice = total / quantity, Subtotal = total }],
        };

    /// <summary>
    /// Amount is in the payment's own currency and rate converts it to base: 2 at 30 makes 60 in
    /// the sale tests. Without shiftId, the payment falls in the world's shift.
    /// </summary>
    public SalePayment Pay(Sale sale, PaymentMethod method, decimal amount, Guid currencyId, decimal rate, Guid? shiftId = null)
    {
        var payment = new SalePayment
        {
            OrganizationId = Org, SaleId = sale.Id, Sale = sale, ShiftId = shiftId ?? Shift.Id,
            Method = method, Amount = amount, CurrencyId = currencyId, AppliedRate = rate,
        };
        sale.Payments.Add(payment);
        return payment;
    }

    public decimal StoreStock(Guid productId) => Stock.Db.StockOf(productId, Stock.Store.Id);

    /// <summary>
    /// The lot is dated a day back, so a lot a test receives afterwards with the current time is
    /// the newer one.
    /// </summary>
    public Lot Receive(Guid productId, decimal quantity) => Stock.Receive(productId, Stock.Store, quantity, DateTime.UtcNow.AddDays(-1));
}
