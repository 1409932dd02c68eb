/*
 * Exercises checkout, orders, cancellation, cash withdrawals and customers, each test on its own
 * SalesHost that await using disposes together with its database folder. Most tests open a shift
 * on the first cash register with a zero base-currency float. They build Sale entities, pass them
 * through ISaleService, and read the results back through the repositories. CheckoutAsync saves a
 * USD rate before loading the current rate of every non-base currency, so the checkout converts at
 * the rate each test picks. The last test uses KeyLocalizationService, whose error text is the
 * string key itself, as its assertion shows.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.HeadlessShell;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.POS;
using Xunit;

namespace Valdarex.Tests.Screens.Sales;

/// <summary>
/// The point of sale's checkout, orders and customers, behind the licence check: a business made by
/// the install wizard's provisioning, the dialogs' view models over its currencies, and the sale
/// going through the audited sale service into the real repositories.
/// </summary>
public sealed class SalesScreensTests
{
    /// <summary>The checkout as the POS opens it: the business's currencies and their current rates to the base.</summary>
    private static async Task<CheckoutDialogViewModel> CheckoutAsync(SalesHost host, decimal total, decimal usdRate)
    {
        // Single fails unless exactly one currency is the base and one has the code USD.
        var org = host.Session.OrganizationId;
        var currencies = await host.Get<ICurrencyRepository>().GetAllAsync(org);
        var cup = currencies.Single(c => c.IsBase);
        var usd = currencies.Single(c => c.Code == "USD");
        // The USD rate is saved before the loop below, so the current USD rate read there is the
        // one chosen by the test.
        await host.Get<IExchangeRateRepository>().SaveAsync(new ExchangeRate
        {
            OrganizationId = org, CurrencyId = usd.Id, BaseCurrencyId = cup.Id, Rate = usdRate,
        });
        var rates = new Dictionary<Guid, decimal>();
        // Every non-base currency needs a current rate. If one has none, the null-forgiving read
        // fails with a NullReferenceException on .Rate.
        foreach (var c in currencies.Where(c => !c.IsBase))
            rates[c.Id] = (await host.Get<IExchangeRateRepository>().GetCurrentAsync(org, c.Id, cup.Id))!.Rate;

        var vm = new CheckoutDialogViewModel([], new TextQrCodeService(), host.Get<ILocalizationService>());
        // Passes the total, all currencies, the rates to the base and the business's payment
        // accounts, which is everything the composer converts and charges against.
        vm.Initialize(total, currencies, rates, await host.Get<IPaymentAccountRepository>().GetAllAsync(org));
        return vm;
    }

    private static async Task<Shift> OpenShiftAsync(SalesHost host)
    {
        var org = host.Session.OrganizationId;
        // The first register the business has, opened with a zero base-currency float, so the
        // drawer holds only what the sales bring in.
        var register = (await host.Get<ICashRegisterRepository>().GetAllAsync(org)).First();
        var cup = await host.Get<ICurrencyRepository>().GetBaseAsync(org);
        return await host.Get<IShiftService>().OpenAsync(org, register.Id, host.Session.UserId,
            [new ShiftCashCount { CurrencyId = cup!.Id, InitialAmount = 0m }]);
    }

    [Fact]
    public async Task A_checkout_is_charged_and_stored_with_its_payments()
    {
        await using var host = await SalesHost.StartAsync();
        var shift = await OpenShiftAsync(host);
        var checkout = await CheckoutAsync(host, 250m, 300m);
        // Confirms without touching the composer. The stored AmountPaid of 250 shows that the
        // default line covers the total.
        checkout.ConfirmCommand.Execute(null);

        var org = host.Session.OrganizationId;
        var cup = await host.Get<ICurrencyRepository>().GetBaseAsync(org);
        // Each confirmed checkout payment becomes a SalePayment in the shift. A confirmed payment
        // gets ConfirmedAt set to now, and an unconfirmed one keeps it null.
        var sale = await host.Get<ISaleService>().CreateAsync(new Sale
        {
            OrganizationId = org, CreatedByUserId = host.Session.UserId, CurrencyId = cup!.Id,
            AppliedExchangeRate = 1, Total = checkout.Total, RegisteredInShiftId = shift.Id,
            Items = [new SaleItem { Description = "Café", Quantity = 1, UnitPrice = 250m, Subtotal = 250m }],
            Payments = [.. checkout.Result.Select(p => new SalePayment
            {
                OrganizationId = org, ShiftId = shift.Id, Method = p.Method, Amount = p.Amount, CurrencyId = p.CurrencyId,
                AppliedRate = p.AppliedRate, ConfirmedAt = p.Confirmed ? DateTime.UtcNow : null,
            })],
        });

        var stored = await host.Get<ISaleRepository>().GetByIdAsync(sale.Id);
        // Paid 250 of 250, so the stored sale is Settled.
        Assert.Equal((250m, 250m, PaymentState.Settled), (stored!.Total, stored.AmountPaid, stored.PaymentState));
    }

    [Fact]
    public async Task A_payment_short_of_the_total_is_refused_and_change_is_given_in_the_base_currency()
    {
        await using var host = await SalesHost.StartAsync();
        var checkout = await CheckoutAsync(host, 500m, 300m);
        // The composer starts with a single line.
        var cash = checkout.Composer.Lines.Single();

        // 400 is short of the 500 total, so Confirm cannot execute.
        cash.Amount = 400m;
        Assert.False(checkout.ConfirmCommand.CanExecute(null));

        // Two dollars at 300 for a total of 500: the change is 100 in the base currency.
        cash.SelectedCurrency = cash.CurrencyOptions.Single(o => o.Code == "USD");
        // 2 USD at 300 is worth 600, which covers the 500 total, so Confirm becomes available.
        cash.Amount = 2m;
        Assert.True(checkout.ConfirmCommand.CanExecute(null));
        checkout.ConfirmCommand.Execute(null);
        Assert.Equal(100m, checkout.ConfirmedChange);
    }

    [Fact]
    public async Task An_order_deposit_is_counted_once()
    {
        await using var host = await SalesHost.StartAsync();
        var shift = await OpenShiftAsync(host);
        var org = host.Session.OrganizationId;
        var cup = await host.Get<ICurrencyRepository>().GetBaseAsync(org);
        var sales = host.Get<ISaleService>();
        // An order: Fulfilment is Pending, and it has no payments and no shift. The whole 1000 is
        // owed.
        var order = await sales.CreateAsync(new Sale
        {
            OrganizationId = org, CreatedByUserId = host.Session.UserId, CurrencyId = cup!.Id, AppliedExchangeRate = 1,
            Total = 1000m, Fulfilment = SaleFulfilment.Pending,
            Items = [new SaleItem { Description = "Tarta", Quantity = 1, UnitPrice = 1000m, Subtotal = 1000m }],
        });

        // The 300 cash deposit is added to the existing order within the open shift.
        await sales.AddPaymentAsync(order.Id, new SalePayment
        {
            OrganizationId = org, SaleId = order.Id, ShiftId = shift.Id, Method = PaymentMethod.Cash, Amount = 300m,
            CurrencyId = cup.Id, AppliedRate = 1m, ConfirmedAt = DateTime.UtcNow,
        });

        var stored = await host.Get<ISaleRepository>().GetByIdAsync(order.Id);
        var inShift = await host.Get<ISaleRepository>().GetPaymentsByShiftAsync(org, shift.Id);
        // Paid 300, a balance of 1000 − 300 = 700, and exactly one payment in the shift. The
        // deposit is counted once, on the sale and in the shift.
        Assert.Equal((300m, 700m, 1), (stored!.AmountPaid, stored.Balance, inShift.Count));
    }

    [Fact]
    public async Task An_annulled_sale_returns_its_stock()
    {
        await using var host = await SalesHost.StartAsync();
        var shift = await OpenShiftAsync(host);
        var org = host.Session.OrganizationId;
        var cup = await host.Get<ICurrencyRepository>().GetBaseAsync(org);
        var product = new Product { OrganizationId = org, Name = "Refresco" };
        await host.Get<IProductRepository>().SaveAsync(product);
        // A lot costed at 50 in the base currency. Its stock comes only from the entry movement
        // below.
        var lot = new Lot { OrganizationId = org, ProductId = product.Id, Code = "L-1", FinalUnitCost = 50m, CostCurrencyId = cup!.Id };
        await host.Get<ILotRepository>().SaveAsync(lot);
        var place = (await host.Get<ILocationRepository>().GetAllAsync(org)).First();
        // An entry of 10 at the first location, so the product's movements sum to 10.
        await host.Get<ILotMovementRepository>().AddAsync(new LotMovement
        {
            LotId = lot.Id, LocationId = place.Id, Type = LotMovementType.Entry, Quantity = 10m, ResultingStock = 10m, UserId = host.Session.UserId,
        });
        var sales = host.Get<ISaleService>();
        var sale = await sales.CreateAsync(new Sale
        {
            OrganizationId = org, CreatedByUserId = host.Session.UserId, CurrencyId = cup.Id, AppliedExchangeRate = 1,
            Total = 300m, RegisteredInShiftId = shift.Id,
            Items = [new SaleItem { ProductId = product.Id, Description = product.Name, Quantity = 3, UnitPrice = 100m, Subtotal = 300m }],
            Payments = [new SalePayment { OrganizationId = org, ShiftId = shift.Id, Method = PaymentMethod.Cash, Amount = 300m, CurrencyId = cup.Id, AppliedRate = 1m, ConfirmedAt = DateTime.UtcNow }],
        });
        var movements = host.Get<ILotMovementRepository>();
        // Selling 3 leaves 10 − 3 = 7 across the product's movements.
        Assert.Equal(7m, await movements.SumQuantityByProductAsync(org, product.Id));

        // Cancels the sale with a reason, as the signed-in user.
        await sales.CancelAsync(sale.Id, host.Session.UserId, "error de cobro");

        // The 3 are returned, so the sum is 10 again, and the sale's fulfilment becomes Cancelled.
        Assert.Equal(10m, await movements.SumQuantityByProductAsync(org, product.Id));
        Assert.Equal(SaleFulfilment.Cancelled, (await host.Get<ISaleRepository>().GetByIdAsync(sale.Id))!.Fulfilment);
    }

    [Fact]
    public async Task Cash_leaves_the_drawer_only_up_to_what_it_holds_and_the_shift_closes_even()
    {
        await using var host = await SalesHost.StartAsync();
        var org = host.Session.OrganizationId;
        var cup = await host.Get<ICurrencyRepository>().GetBaseAsync(org);
        var register = (await host.Get<ICashRegisterRepository>().GetAllAsync(org)).First();
        var shifts = host.Get<IShiftService>();
        // A float of 100 in the base currency. After the 300 cash sale, the drawer holds 400.
        var shift = await shifts.OpenAsync(org, register.Id, host.Session.UserId,
            [new ShiftCashCount { CurrencyId = cup!.Id, InitialAmount = 100m }]);
        await host.Get<ISaleService>().CreateAsync(new Sale
        {
            OrganizationId = org, CreatedByUserId = host.Session.UserId, CurrencyId = cup.Id, AppliedExchangeRate = 1,
            Total = 300m, RegisteredInShiftId = shift.Id,
            Items = [new SaleItem { Description = "Pan", Quantity = 1, UnitPrice = 300m, Subtotal = 300m }],
            Payments = [new SalePayment { OrganizationId = org, ShiftId = shift.Id, Method = PaymentMethod.Cash, Amount = 300m, CurrencyId = cup.Id, AppliedRate = 1m, ConfirmedAt = DateTime.UtcNow }],
        });
        var cash = host.Get<ICashWithdrawalService>();

        // Withdrawing 500 from the 400 held throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            cash.RegisterAsync(shift.Id, cup.Id, 500m, 1m, "banco", host.Session.UserId));
        // Withdrawing 150 leaves 400 − 150 = 250 available.
        await cash.RegisterAsync(shift.Id, cup.Id, 150m, 1m, "banco", host.Session.UserId);
        Assert.Equal(250m, await cash.AvailableAsync(shift.Id, cup.Id));

        // Counting exactly the 250 expected closes the shift with a difference of 0.
        var closed = await shifts.CloseAsync(shift.Id, [new ShiftCashCount { CurrencyId = cup.Id, ActualAmount = 250m }]);
        Assert.Equal((ShiftStatus.Closed, 0m), (closed.Status, closed.CashCounts.Single().Difference));
    }

    [Fact]
    public async Task A_new_customer_shows_their_purchases_with_only_delivered_sales_in_the_total()
    {
        await using var host = await SalesHost.StartAsync();
        var shift = await OpenShiftAsync(host);
        var org = host.Session.OrganizationId;
        var cup = await host.Get<ICurrencyRepository>().GetBaseAsync(org);
        var dialog = new CustomerDialogViewModel(host.Get<ILocalizationService>());
        // Initialize(null) opens the dialog for a new customer.
        dialog.Initialize(null);
        // The name is padded with spaces. The assertion at the end expects it stored trimmed.
        dialog.Name = " Marta Gómez ";
        dialog.Phone = "5355501234";
        dialog.ConfirmCommand.Execute(null);
        // The dialog's result is copied into a Customer and saved through the repository.
        var draft = dialog.Result;
        var customer = new Customer
        {
            OrganizationId = org, Name = draft.Name, Phone = draft.Phone, Email = draft.Email, Notes = draft.Notes, Active = draft.Active,
        };
        await host.Get<ICustomerRepository>().SaveAsync(customer);

        var sales = host.Get<ISaleService>();
        // One delivered sale of 400 and one pending sale of 900 for this customer.
        foreach (var (total, fulfilment) in new[] { (400m, SaleFulfilment.Delivered), (900m, SaleFulfilment.Pending) })
            await sales.CreateAsync(new Sale
            {
                OrganizationId = org, CreatedByUserId = host.Session.UserId, CustomerId = customer.Id, CurrencyId = cup!.Id,
                AppliedExchangeRate = 1, Total = total, Fulfilment = fulfilment, RegisteredInShiftId = shift.Id,
                Items = [new SaleItem { Description = "Encargo", Quantity = 1, UnitPrice = total, Subtotal = total }],
            });

        var history = new CustomerHistoryViewModel(host.Get<ISaleRepository>(), host.Session, host.Get<ILocalizationService>());
        // The customer is reloaded from the repository and shown with the currency code CUP.
        await history.InitializeAsync((await host.Get<ICustomerRepository>().GetByIdAsync(customer.Id))!, "CUP");

        // Both sales are listed, but the page total is 400, the delivered sale only.
        Assert.Equal(("Marta Gómez", 2, 400m), (history.CustomerName, history.Rows.Count, history.PageTotal));
    }

    [Fact]
    public void An_empty_customer_name_is_refused()
    {
        // The dialog is built here with KeyLocalizationService and no host.
        var dialog = new CustomerDialogViewModel(new KeyLocalizationService());
        dialog.Initialize(null);
        var closed = false;
        // RequestClose is tracked to show that a refused confirm leaves the dialog open.
        dialog.RequestClose += _ => closed = true;

        // A name of only spaces counts as empty.
        dialog.Name = "   ";
        dialog.ConfirmCommand.Execute(null);

        Assert.False(closed);
        // The error text is the string key itself.
        Assert.Equal("Str_Customers_NameRequired", dialog.ErrorMessage);
    }
}
