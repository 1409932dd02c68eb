/*
 * Exercises the nomenclator screens by filling their forms through the host. Each form action is
 * queued with Fills before the command that opens the form. Results are read back through the
 * repositories, the screens' lists and the console text the host captured. Units and their packs,
 * currencies with the rates drawer, and payment accounts are covered. Each area has a case for
 * what must be saved and a case for what must be refused.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Settings;
using Xunit;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>Nomenclators: units of measure, currencies and payment accounts, each form filled as its user would.</summary>
public sealed class UnitsCurrenciesAccountsTests : IDisposable
{
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_unit_and_its_packs_typed_into_the_form_are_saved_listed_again_and_the_base_is_kept_while_they_use_it()
    {
        var org = await _host.InstallAsync();
        var units = _host.Screen<UnitsOfMeasureViewModel>();
        await units.InitializeAsync();

        // Queues what the user does on the next unit form. The padded name is saved trimmed, as
        // the later lookup by "Kilogramo" shows.
        _host.Fills<UnitOfMeasureDialogViewModel>(form =>
        {
            form.Name = " Kilogramo ";
            form.Abbreviation = "kg";
            form.AllowsDecimals = true;
            form.ConfirmCommand.Execute(null);
        });
        // Opening the add form here is what runs the queued fill.
        await units.AddCommand.ExecuteAsync(null);
        _host.Fills<UnitOfMeasureDialogViewModel>(form =>
        {
            form.Name = "Saco";
            // The null-conditional skips any base entry that carries no unit.
            form.SelectedBase = form.BaseUnits.Single(b => b.Unit?.Name == "Kilogramo");
            // A factor of 50 makes one sack equal to 50 of the base unit.
            form.Factor = 50m;
            form.ConfirmCommand.Execute(null);
        });
        await units.AddCommand.ExecuteAsync(null);
        _host.Fills<UnitOfMeasureDialogViewModel>(form =>
        {
            form.Name = "Racimo";
            form.SelectedBase = form.BaseUnits.Single(b => b.Unit?.Name == "Kilogramo");
            // No factor is typed for a variable-content pack, and it is saved with factor 1.
            form.VariableContent = true;
            form.ConfirmCommand.Execute(null);
        });
        await units.AddCommand.ExecuteAsync(null);

        var saved = await _host.Get<IUnitOfMeasureRepository>().GetAllAsync(org);
        var kilo = saved.Single(u => u.Name == "Kilogramo");
        Assert.True(kilo is { Abbreviation: "kg", AllowsDecimals: true, BaseUnitId: null });
        Assert.Contains(saved, u => u is { Name: "Saco", Factor: 50m, VariableContent: false } && u.BaseUnitId == kilo.Id);
        Assert.Contains(saved, u => u is { Name: "Racimo", Factor: 1m, VariableContent: true } && u.BaseUnitId == kilo.Id);
        var again = _host.Screen<UnitsOfMeasureViewModel>();
        await again.InitializeAsync();
        // A fresh screen lists by name, not in insertion order. Kilogramo, Saco and Racimo were
        // added, so the list reads Kilogramo, Racimo, Saco.
        Assert.Equal(["Kilogramo", "Racimo", "Saco"], again.UnitsOfMeasure.Select(u => u.Name));

        // The packs' base stays while they use it.
        _host.Types("y");
        // The yes answers the delete prompt. The refusal message appears in the captured console
        // output, and all three units remain.
        await again.DeleteCommand.ExecuteAsync(again.UnitsOfMeasure.Single(u => u.Name == "Kilogramo"));
        Assert.Contains(_host.Get<ILocalizationService>().Get("Str_Nomenclators_CannotDeleteBaseUnitMessage"), _host.Shown.ToString());
        Assert.Equal(3, (await _host.Get<IUnitOfMeasureRepository>().GetAllAsync(org)).Count);
    }

    [Fact]
    public async Task A_unit_without_a_name_keeps_the_form_open_and_saves_nothing()
    {
        await _host.InstallAsync();
        var units = _host.Screen<UnitsOfMeasureViewModel>();
        await units.InitializeAsync();
        var kept = new List<UnitOfMeasureDialogViewModel>();

        // The form is captured so its error can be read after the dialog closes. A whitespace-only
        // name fails validation.
        _host.Fills<UnitOfMeasureDialogViewModel>(form =>
        {
            form.Name = "  ";
            form.ConfirmCommand.Execute(null);
            kept.Add(form);
        });
        await units.AddCommand.ExecuteAsync(null);

        Assert.Equal(_host.Get<ILocalizationService>().Get("Str_Nomenclators_UnitValidation"), kept.Single().ErrorMessage);
        // Nothing was saved, so the list stays empty.
        Assert.Empty(units.UnitsOfMeasure);
    }

    [Fact]
    public async Task A_currency_typed_into_the_form_is_saved_upper_cased_and_the_base_one_cannot_be_deactivated()
    {
        var org = await _host.InstallAsync();
        var currencies = _host.Screen<CurrenciesViewModel>();
        await currencies.InitializeAsync();

        _host.Fills<CurrencyDialogViewModel>(form =>
        {
            // The padded lower-case code is saved trimmed and upper-cased, which is why the lookup
            // uses "EUR".
            form.Code = " eur ";
            form.Name = "Euro";
            form.Symbol = "€";
            form.AllowsTransfer = true;
            form.ConfirmCommand.Execute(null);
        });
        await currencies.AddCurrencyCommand.ExecuteAsync(null);

        var euro = await _host.Get<ICurrencyRepository>().GetByCodeAsync(org, "EUR");
        Assert.True(euro is { Name: "Euro", Symbol: "€", AllowsTransfer: true, IsBase: false, Active: true });
        Assert.Contains(currencies.Currencies, c => c.Code == "EUR");

        var baseCurrency = currencies.Currencies.Single(c => c.IsBase);
        _host.Types("y");
        // Deactivating the base currency is refused with a message on the console, and the stored
        // base currency stays active.
        await currencies.ToggleCurrencyActiveCommand.ExecuteAsync(baseCurrency);

        Assert.Contains(_host.Get<ILocalizationService>().Get("Str_Nomenclators_CannotDeactivateBaseMessage"), _host.Shown.ToString());
        Assert.True((await _host.Get<ICurrencyRepository>().GetBaseAsync(org))!.Active);
    }

    [Fact]
    public async Task Confirming_the_rates_drawer_untouched_stores_no_rate_for_a_currency_without_one_and_no_new_rate_for_the_others()
    {
        var org = await _host.InstallAsync();
        var cup = (await _host.Get<ICurrencyRepository>().GetBaseAsync(org))!;
        // The currency is saved straight through the repository rather than through a form, so it
        // starts with no rate.
        var euro = new Currency { OrganizationId = org, Code = "EUR", Name = "Euro", Symbol = "€" };
        await _host.Get<ICurrencyRepository>().SaveAsync(euro);
        var rates = _host.Get<IExchangeRateRepository>();
        // The count is taken before the drawer loads, so any rate written by initializing or
        // confirming would show up.
        var before = (await rates.GetAllAsync(org)).Count;
        var drawer = _host.Screen<ExchangeRatesDrawerViewModel>();
        await drawer.InitializeAsync();

        await drawer.ConfirmCommand.ExecuteAsync(null);

        Assert.Null(await rates.GetCurrentAsync(org, euro.Id, cup.Id));
        Assert.Equal(before, (await rates.GetAllAsync(org)).Count);
    }

    [Fact]
    public async Task Payment_accounts_typed_in_keep_one_default_and_a_deactivated_or_deleted_one_leaves_the_sale()
    {
        var org = await _host.InstallAsync();
        var accounts = _host.Screen<PaymentAccountsViewModel>();
        await accounts.InitializeAsync();
        var baseCurrency = await _host.Get<ICurrencyRepository>().GetBaseAsync(org);

        // No kind is chosen, so the account takes the form's default, Transfer, and the base
        // currency.
        _host.Fills<PaymentAccountDialogViewModel>(form =>
        {
            form.Alias = "Banco Uno";
            form.AccountNumber = "9200 0000 1111";
            form.IsDefault = true;
            form.ConfirmCommand.Execute(null);
        });
        await accounts.AddCommand.ExecuteAsync(null);
        _host.Fills<PaymentAccountDialogViewModel>(form =>
        {
            form.Alias = "Pasarela";
            // The Online kind uses a provider number. Its account number is stored empty, and it
            // is not the default.
            form.SelectedKind = form.Kinds.Single(k => k.Kind == PaymentAccountKind.Online);
            form.ProviderNumber = "P-77";
            form.ConfirmCommand.Execute(null);
        });
        await accounts.AddCommand.ExecuteAsync(null);

        var repo = _host.Get<IPaymentAccountRepository>();
        var saved = await repo.GetAllAsync(org);
        Assert.Contains(saved, a => a is { Alias: "Banco Uno", Kind: PaymentAccountKind.Transfer, AccountNumber: "9200 0000 1111", IsDefault: true }
            && a.CurrencyId == baseCurrency!.Id);
        Assert.Contains(saved, a => a is { Alias: "Pasarela", Kind: PaymentAccountKind.Online, ProviderNumber: "P-77", AccountNumber: "", IsDefault: false });

        // Edited, then made the default: the other one stops being it.
        _host.Fills<PaymentAccountDialogViewModel>(form =>
        {
            form.MerchantName = "Bodega Sol";
            form.ConfirmCommand.Execute(null);
        });
        await accounts.EditCommand.ExecuteAsync(accounts.Accounts.Single(r => r.Account.Alias == "Pasarela"));
        // Making the edited account the default moves the flag off the first account, so only one
        // default remains.
        await accounts.MakeDefaultCommand.ExecuteAsync(accounts.Accounts.Single(r => r.Account.Alias == "Pasarela"));
        saved = await repo.GetAllAsync(org);
        Assert.Equal("Pasarela", saved.Single(a => a.IsDefault).Alias);
        Assert.Equal("Bodega Sol", saved.Single(a => a.IsDefault).MerchantName);

        // Deactivated, it is no longer offered nor the default; deleted, it is gone from the screen.
        _host.Types("y");
        // Deactivating hides the account from the default listing. Including inactive accounts
        // shows that no account holds the default afterwards.
        await accounts.ToggleActiveCommand.ExecuteAsync(accounts.Accounts.Single(r => r.Account.Alias == "Pasarela"));
        Assert.Equal(["Banco Uno"], (await repo.GetAllAsync(org)).Select(a => a.Alias));
        Assert.DoesNotContain(await repo.GetAllAsync(org, includeInactive: true), a => a.IsDefault);
        _host.Types("y");
        await accounts.DeleteCommand.ExecuteAsync(accounts.Accounts.Single(r => r.Account.Alias == "Banco Uno"));
        // The screen still lists the inactive account once the other is deleted.
        Assert.Equal(["Pasarela"], accounts.Accounts.Select(r => r.Account.Alias));
    }

    [Fact]
    public async Task A_payment_account_needs_an_alias_and_the_number_its_kind_uses()
    {
        await _host.InstallAsync();
        var accounts = _host.Screen<PaymentAccountsViewModel>();
        await accounts.InitializeAsync();
        var errors = new List<string>();

        // One form is confirmed three times, each time with one more field filled. Each confirm
        // leaves an error: alias missing, then Transfer without an account number, then Online
        // without a provider number.
        _host.Fills<PaymentAccountDialogViewModel>(form =>
        {
            form.ConfirmCommand.Execute(null);
            errors.Add(form.ErrorMessage);
            form.Alias = "Banco Uno";
            form.ConfirmCommand.Execute(null);
            errors.Add(form.ErrorMessage);
            form.SelectedKind = form.Kinds.Single(k => k.Kind == PaymentAccountKind.Online);
            form.AccountNumber = "9200";
            form.ConfirmCommand.Execute(null);
            errors.Add(form.ErrorMessage);
        });
        await accounts.AddCommand.ExecuteAsync(null);

        var loc = _host.Get<ILocalizationService>();
        Assert.Equal([loc.Get("Str_PaymentAccounts_Required"), loc.Get("Str_PaymentAccounts_RequiredTransfer"), loc.Get("Str_PaymentAccounts_RequiredOnline")], errors);
        // None of the three attempts saved an account.
        Assert.Empty(accounts.Accounts);
    }
}
