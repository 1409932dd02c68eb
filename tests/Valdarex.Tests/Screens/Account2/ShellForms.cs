/*
 * Sits in front of the program's IDialogService. Over creates the intercepting object and keeps
 * the real service, and Invoke picks what to do by the called method's name. The stock adjustment,
 * product and roles dialogs are built and initialized from the call's arguments, then shown
 * through ShowAsync so the test can fill them. The movement history call is only captured into
 * History and HistoryUsers. Every other call is forwarded to the real service. Over must run
 * before any call, since Invoke reads Services and _shell.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Users;

namespace Valdarex.Tests.Screens.Account2;

/// <summary>
/// The program's dialog service with some of the WinUI shell's forms in place of the console's
/// cancelled ones (the product form, the stock adjustment, the roles drawer): each view model made and initialized
/// as WinUiDialogService makes it and filled as the user would (a form nobody fills is cancelled); the roles drawer likewise.
/// The movement history it would show is kept for the test to read.
/// </summary>
public class ShellForms : FormsProxy
{
    /// <summary>
    /// The program's real dialog service; set in Over and null until then.
    /// </summary>
    private IDialogService _shell = null!;

    public IReadOnlyList<LotMovement> History { get; private set; } = [];

    public IReadOnlyDictionary<Guid, string> HistoryUsers { get; private set; } = new Dictionary<Guid, string>();

    public static (IDialogService Dialogs, ShellForms Forms) Over(IServiceProvider services)
    {
        // The created object is both the IDialogService callers use and this ShellForms instance,
        // which is why the double cast works.
        var proxy = Create<IDialogService, ShellForms>();
        var self = (ShellForms)(object)proxy;
        self._shell = services.GetRequiredService<IDialogService>();
        self.Services = services;
        return (proxy, self);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var loc = Services.GetRequiredService<ILocalizationService>();
        switch (method!.Name)
        {
            case nameof(IDialogService.ShowStockAdjustDialogAsync):
                return AdjustAsync(loc, args!);
            case nameof(IDialogService.ShowProductDialogAsync):
                return ProductAsync(args!);
            case nameof(IDialogService.ShowRolesDialogAsync):
                // The roles, the permissions and two callbacks, one creating a role by name and
                // one saving a role's permission ids, are cast in argument order.
                var roles = new RolesDialogViewModel(loc);
                roles.Initialize((IReadOnlyList<Role>)args![0]!, (IReadOnlyList<Permission>)args[1]!,
                    (Func<string, Task<Role>>)args[2]!, (Func<Guid, IReadOnlyList<Guid>, Task>)args[3]!);
                return ShowAsync(roles);
            case nameof(IDialogService.ShowLotMovementHistoryDialogAsync):
                // Index 1 holds the movements and index 3 the user names by id; the other
                // arguments are not kept.
                History = (IReadOnlyList<LotMovement>)args![1]!;
                HistoryUsers = (IReadOnlyDictionary<Guid, string>)args[3]!;
                return Task.CompletedTask;
            default:
                // Forwarded by reflection to the real service with the same arguments, and its
                // result is returned unchanged.
                return method.Invoke(_shell, args);
        }
    }

    private async Task<StockAdjustment?> AdjustAsync(ILocalizationService loc, object?[] args)
    {
        var vm = new StockAdjustDialogViewModel(loc);
        vm.Initialize((string)args[0]!, (IReadOnlyList<LotOption>)args[1]!, (UnitOfMeasure?)args[2]);
        // ShowAsync reports whether the form was confirmed; a cancelled form gives null.
        return await ShowAsync(vm) ? vm.Result : null;
    }

    private async Task<ProductDialogResult?> ProductAsync(object?[] args)
    {
        // A scope of its own for the product form's services, disposed when the dialog finishes.
        using var scope = Services.CreateScope();
        var provider = scope.ServiceProvider;
        // The form gets this interceptor as its dialog service, so dialogs it opens itself go
        // through ShowAsync as well.
        var vm = new ProductDialogViewModel(provider.GetRequiredService<ILocalizationService>(), (IDialogService)(object)this,
            provider.GetRequiredService<IProductImageEncoder>(), provider.GetRequiredService<IFilePicker>());
        vm.Initialize((Guid)args[0]!, (Product?)args[1], (IReadOnlyList<Category>)args[2]!, (IReadOnlyList<Brand>)args[3]!,
            (IReadOnlyList<UnitOfMeasure>)args[4]!, (Func<string, Task<bool>>)args[5]!, (Func<string, Task<Brand?>>)args[6]!,
            (Func<string, string, Task<UnitOfMeasure?>>)args[7]!, (Func<string, Task<Category?>>)args[8]!, (NewProductPrefill?)args[9]);
        // The packs section is editable only if the signed-in session has catalog.manage.
        await vm.AttachPacksAsync(provider.GetRequiredService<ProductPacksSectionViewModel>(),
            provider.GetRequiredService<ISessionService>().Can("catalog.manage"));
        // Only a confirmed form with a result yields a ProductDialogResult, whose second value is
        // passed as null.
        return await ShowAsync(vm) && vm.Result is not null ? new ProductDialogResult(vm.Result, null!) : null;
    }
}
