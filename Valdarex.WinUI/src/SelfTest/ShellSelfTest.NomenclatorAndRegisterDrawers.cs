/*
 * Two UI regression checks drive the Nomencladores page end to end. Each one mounts the page,
 * switches to a tab, runs that tab's add command, fills in and confirms the
 * SimpleNameDialogViewModel drawer it opens, then checks that the new item reached the tab's
 * collection. Each records the first failed expectation in problem and catches any exception so
 * cleanup still runs. Cleanup removes the rows created under this run's unique name and closes any
 * leftover drawers, and only then is a caught exception rethrown. A null result means every step
 * passed.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Nomenclators;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Regression check. This walks the whole chain on the real Nomencladores page:
    /// clicking <b>Nuevo</b> on the brands tab opens a drawer, confirming it saves the
    /// entity into the tab's collection, and that collection is the one the list
    /// content follows.
    /// </summary>
    public static async Task<string> CheckNomenclatorDrawerAsync(IServiceProvider services)
    {
        // The mount is disposed when the method returns, after the cleanup at the end, so the
        // repository and session resolved from its scope stay usable until then.
        using var mount = await MountNomenclatorsAsync(services);

        var brandRepo = mount.Scope.ServiceProvider.GetRequiredService<IBrandRepository>();
        var organizationId = mount.Scope.ServiceProvider
            .GetRequiredService<Valdarex.Ui.Core.Services.ISessionService>().OrganizationId;
        // The N format gives 32 hex digits with no hyphens, so the name is unique per run and the
        // cleanup's match on Name touches only rows this run created.
        var name = $"E38 brand {Guid.NewGuid():N}";
        Exception? failure = null;
        string? problem = null;

        try
        {
            // Page is null when navigation left something other than a NomencladoresPage in the
            // frame; the null-conditional turns that into a reported problem instead of an
            // exception.
            if (mount.Page?.ViewModel == null)
            {
                problem = "the Nomencladores page did not mount";
            }
            else
            {
                mount.Page.ViewModel.SetTabCommand.Execute("brands");

                if (mount.Page.ViewModel.CurrentTabViewModel is not BrandsViewModel vm)
                {
                    problem = "the brands tab has no BrandsViewModel";
                }
                else if (!await WaitUntilAsync(() => vm.Brands.Any(), 2))
                {
                    // The wait treats a non-empty Brands collection as the sign of a finished
                    // load, so an organization with no brands at all is also reported here.
                    problem = "BrandsViewModel never initialised";
                }
                else
                {
                    // The task is kept rather than awaited so this method can still reach the
                    // drawer and press Confirm. Its fault state is read twice, once after the
                    // drawer appears and once after it closes, to catch failures both in opening
                    // and in saving.
                    var task = vm.AddCommand.ExecuteAsync(null);

                    if (!await WaitUntilAsync(
                            () => mount.Shell.DrawerStack.Count > 0 || task.IsCompleted, 2))
                    {
                        problem = "Nuevo neither opened a drawer nor completed";
                    }
                    else if (task.IsFaulted)
                    {
                        problem = $"Nuevo threw {task.Exception!.GetBaseException().Message}";
                    }
                    else if (mount.Shell.DrawerStack.Count == 0
                        || mount.Shell.DrawerStack[^1].ViewModel is not SimpleNameDialogViewModel dialog)
                    {
                        // [^1] is the last entry of DrawerStack, the drawer on top. The Count
                        // guard covers a task that completed without opening any drawer.
                        problem = "the top drawer is not a SimpleNameDialogViewModel";
                    }
                    else
                    {
                        // The lookups after Confirm match on exactly this string, so Name must be
                        // set before the command runs.
                        dialog.Name = name;
                        dialog.ConfirmCommand.Execute(null);

                        if (!await WaitUntilAsync(() => mount.Shell.DrawerStack.Count == 0, 2))
                        {
                            problem = "the drawer did not close after Confirm";
                        }
                        else if (task.IsFaulted)
                        {
                            problem = $"saving threw {task.Exception!.GetBaseException().Message}";
                        }
                        else if (!vm.Brands.Any(b => b.Name == name))
                        {
                            problem = "the new brand is not in BrandsViewModel.Brands";
                        }
                        else if (mount.Page.ListContents[0].ItemCount != vm.Brands.Count)
                        {
                            // ListContents[0] is the brands list, first in the page's tab order. A
                            // count that matches Brands.Count after the add shows the list picked
                            // up the new item.
                            problem = "the list content's ItemCount does not follow the brands collection";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is caught rather than left to propagate so the cleanup below still
            // runs while the scope is alive; it is rethrown at the end.
            failure = ex;
        }

        // Clean up regardless of outcome, and before unmounting: the scope is the one
        // that owns the repository, so this is the last moment it is reachable.
        var saved = await brandRepo.GetAllAsync(organizationId, true);
        // Every row with this run's name is hard-deleted, which also covers a Confirm that saved
        // before a later check failed.
        foreach (var brand in saved.Where(b => b.Name == name))
        {
            await brandRepo.DeleteAsync(brand.Id);
        }

        // Any drawer left open by a failed step is closed so none outlives this check.
        await CloseAllDrawersAsync(mount.Shell);

        if (failure != null)
        {
            // Capture and Throw rethrow the original exception with its original stack trace, and
            // only after cleanup has finished.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Null means every step passed; the null-forgiving operator only quiets the nullable
        // warning for the Task<string> return type.
        return problem!;
    }

    /// <summary>
    /// Caja register drawer regression - the twin of
    /// <see cref="CheckNomenclatorDrawerAsync"/>. The Cajas tab adds a
    /// <see cref="CashRegister"/> through the same <see cref="SimpleNameDialogViewModel"/>
    /// drawer the brands tab uses, and the new register must be listed and saved.
    /// </summary>
    public static async Task<string> CheckCashRegisterDrawerAsync(IServiceProvider services)
    {
        using var mount = await MountNomenclatorsAsync(services);

        var registerRepo = mount.Scope.ServiceProvider.GetRequiredService<ICashRegisterRepository>();
        var organizationId = mount.Scope.ServiceProvider
            .GetRequiredService<Valdarex.Ui.Core.Services.ISessionService>().OrganizationId;
        var name = $"P3 register {Guid.NewGuid():N}";
        Exception? failure = null;
        string? problem = null;

        try
        {
            if (mount.Page?.ViewModel == null)
            {
                problem = "the Nomencladores page did not mount";
            }
            else if (!mount.Page.ViewModel.CanCashRegistersTab)
            {
                // The tab permission is checked before switching, so a session without it is
                // reported as such rather than as a missing ViewModel.
                problem = "the session cannot see the Cajas tab";
            }
            else
            {
                mount.Page.ViewModel.SetTabCommand.Execute("cash-registers");

                if (mount.Page.ViewModel.CurrentTabViewModel is not CashRegistersViewModel vm)
                {
                    problem = "the Cajas tab has no CashRegistersViewModel";
                }
                else if (!await WaitUntilAsync(() => vm.Registers.Any(), 2))
                {
                    problem = "CashRegistersViewModel never initialised";
                }
                else
                {
                    // As in the brands check, the task is started without being awaited. Unlike
                    // there, its fault state is not read again after Confirm.
                    var task = vm.AddCommand.ExecuteAsync(null);

                    if (!await WaitUntilAsync(
                            () => mount.Shell.DrawerStack.Count > 0 || task.IsCompleted, 2))
                    {
                        problem = "Agregar caja neither opened a drawer nor completed";
                    }
                    else if (task.IsFaulted)
                    {
                        problem = $"Agregar caja threw {task.Exception!.GetBaseException().Message}";
                    }
                    else if (mount.Shell.DrawerStack.Count == 0
                        || mount.Shell.DrawerStack[^1].ViewModel is not SimpleNameDialogViewModel dialog)
                    {
                        problem = "the top drawer is not a SimpleNameDialogViewModel";
                    }
                    else
                    {
                        dialog.Name = name;
                        dialog.ConfirmCommand.Execute(null);

                        if (!await WaitUntilAsync(() => mount.Shell.DrawerStack.Count == 0, 2))
                        {
                            problem = "the drawer did not close after Confirm";
                        }
                        else if (!vm.Registers.Any(r => r.Name == name))
                        {
                            problem = "the new register is not in the list";
                        }
                        else
                        {
                            // The repository is queried as well as the in-memory Registers list,
                            // proving the register was stored and not only shown.
                            var saved = await registerRepo.GetAllAsync(organizationId, true);
                            problem = saved.FirstOrDefault(r => r.Name == name) == null
                                ? "the new register was not saved"
                                : null;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // Soft-delete rather than hard-delete the register this step created.
        var all = await registerRepo.GetAllAsync(organizationId, true);
        foreach (var register in all.Where(r => r.Name == name))
        {
            register.DeletedAt = DateTime.UtcNow;
            await registerRepo.SaveAsync(register);
        }

        await CloseAllDrawersAsync(mount.Shell);

        if (failure != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        return problem!;
    }
}
