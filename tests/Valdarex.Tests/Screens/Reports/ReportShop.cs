using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Tests.Screens.Reports;

/// <summary>
/// A day of trade for the reports to read, through the services the screens use: rice and beans
/// bought into the store at 1 each, rice priced at 100 and three sold at the till in an open
/// shift, one bag of rice written off as spoiled.
/// </summary>
public sealed record ReportShop(Guid Org, Location Store, Product Rice, Product Beans)
{
    public static async Task<ReportShop> OpenAsync(StockScreensHost host)
    {
        var org = await host.InstallAsync();
        var session = host.Get<ISessionService>();
        var store = (await host.Get<ILocationRepository>().GetAllAsync(org)).Single();
        var cup = (await host.Get<ICurrencyRepository>().GetBaseAsync(org))!;
        var rice = await host.BuyAsync(org, "Arroz", 10m, store.Id);
        var beans = await host.BuyAsync(org, "Frijol", 4m, store.Id);
        await host.Get<IProductRepository>().SavePricesAsync(rice.Id, [new ProductPrice { ProductId = rice.Id, CurrencyId = cup.Id, Price = 100m }]);

        var register = (await host.Get<ICashRegisterRepository>().GetAllAsync(org)).First();
        var shift = await host.Get<IShiftService>().OpenAsync(org, register.Id, session.UserId,
            [new ShiftCashCount { CurrencyId = cup.Id, InitialAmount = 0m }]);
        await host.Get<ISaleService>().CreateAsync(new Sale
        {
            OrganizationId = org, CreatedByUserId = session.UserId, CurrencyId = cup.Id, AppliedExchangeRate = 1,
            Total = 300m, RegisteredInShiftId = shift.Id,
            Items = [new SaleItem { ProductId = rice.Id, Description = rice.Name, Quantity = 3, UnitPrice = 100m, Subtotal = 300m }],
            Payments = [new SalePayment { OrganizationId = org, ShiftId = shift.Id, Method = PaymentMethod.Cash, Amount = 300m, CurrencyId = cup.Id, AppliedRate = 1m, ConfirmedAt = DateTime.UtcNow }],
        });

        var spoiled = await host.Get<WriteOffReasonService>().AddAsync(org, "Vencido");
        await host.Get<StockWriteOffService>().WriteOffAsync(org, store.Id, spoiled.Id, [new WriteOffRequestLine(rice.Id, 1m)], session.UserId);
        return new ReportShop(org, store, rice, beans);
    }
}
