// Helpers and checks of the self-test that its pieces call and no piece held, written from their callers.
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    // The codes of the two currencies of the package MountRealPurchasesEditorAsync writes with a
    // foreign-currency line; PurchasesEditorShowsSubtotalAndTotalsByCurrencyAsync reads them.
    private static string ForeignCurrencyCodeForSubtotalCheck = string.Empty;
    private static string BaseCurrencyCodeForSubtotalCheck = string.Empty;

    // A CalendarDatePicker's Date for a local day: its midnight at the local offset, as FormDatePicker
    // hands the day to its picker.
    private static DateTimeOffset ToPickerDate(DateTime date)
    {
        var day = DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
        return new DateTimeOffset(day, TimeZoneInfo.Local.GetUtcOffset(day));
    }

    // Null once the condition holds within the wait, else the failure text.
    private static async Task<string?> ExpectedAsync(Func<bool> condition, string failure) =>
        await WaitUntilAsync(condition) ? null : failure;

    /// <summary>
    /// Makes sure the first active foreign currency (the one the shell's rate chip summarises) has
    /// a rate to the base currency, writing one into the isolated copy when it has none. Returns
    /// null when a rate is on file, else why none can be.
    /// </summary>
    private static async Task<string?> EnsureRateExistsAsync(IServiceProvider services)
    {
        var isolation = DatabaseIsAnIsolatedCopy(services);
        if (isolation is not null) return isolation;
        RestoreSessionIfNeeded(services);

        var orgId = services.GetRequiredService<ISessionService>().OrganizationId;
        using var scope = services.CreateScope();
        var currencies = await scope.ServiceProvider.GetRequiredService<ICurrencyRepository>().GetAllAsync(orgId);
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        var foreign = currencies.FirstOrDefault(c => !c.IsBase);
        if (baseCurrency is null) return "the isolated copy has no base currency, so no rate can be kept";
        if (foreign is null) return "the isolated copy has no active foreign currency to keep a rate for";

        var rates = scope.ServiceProvider.GetRequiredService<IExchangeRateRepository>();
        if (await rates.GetCurrentAsync(orgId, foreign.Id, baseCurrency.Id) is not null) return null;

        await rates.SaveAsync(new ExchangeRate
        {
            OrganizationId = orgId,
            CurrencyId = foreign.Id,
            BaseCurrencyId = baseCurrency.Id,
            Rate = 240m,
        });
        return await rates.GetCurrentAsync(orgId, foreign.Id, baseCurrency.Id) is null
            ? $"a rate saved for {foreign.Code} was not read back"
            : null;
    }

    /// <summary>
    /// The save-as-order drawer's "new customer" action opens the customer form as a drawer
    /// stacked over it, and cancelling the form leaves the save-as-order drawer on top.
    /// </summary>
    private static async Task<string?> SaveAsOrderAddCustomerOpensACustomerDrawerAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var shellScope = services.CreateScope();
        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var dialog = services.GetRequiredService<IDialogService>().ShowSaveAsOrderDialogAsync(hasOpenShift: false);
        try
        {
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 1 || dialog.IsCompleted))
                return "ShowSaveAsOrderDialogAsync opened no drawer";
            if (shell.DrawerStack.Count != 1 || shell.DrawerStack[0].ViewModel is not SaveAsOrderDialogViewModel order)
                return "the drawer that opened is not the save-as-order dialog";
            if (!order.AddCustomerCommand.CanExecute(null))
                return "the save-as-order dialog's AddCustomerCommand cannot run for this user";

            var adding = order.AddCustomerCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 2 || adding.IsCompleted))
                return "AddCustomerCommand opened no drawer over the save-as-order dialog";
            if (adding.IsFaulted)
                return "AddCustomerCommand threw " + adding.Exception!.GetBaseException().Message;
            if (shell.DrawerStack.Count != 2
                || shell.DrawerStack[^1].ViewModel is not CustomerDialogViewModel
                || shell.DrawerStack[^1].View is not CustomerDialogView)
                return "the drawer on top is not the customer form";

            shell.CloseDrawerCommand.Execute(null);
            if (!await WaitUntilAsync(() => adding.IsCompleted && shell.DrawerStack.Count == 1))
                return "closing the customer form did not return to the save-as-order dialog";
            return ReferenceEquals(shell.DrawerStack[0].ViewModel, order)
                ? null
                : "the save-as-order dialog is not the drawer left after the customer form closed";
        }
        finally
        {
            await CloseAllDrawersAsync(shell);
        }
    }
}
