/*
 * Two self-tests drive the Nomencladores page: each mounts it, switches tab, waits for the tab's
 * view model to stop being busy, starts its add command and inspects the dialog view model of the
 * newest drawer. Each returns a message for the first failed check, or null when all pass. Both
 * use the shared helpers MountNomenclatorsAsync, WaitUntilAsync and CloseAllDrawersAsync. Nested
 * finally blocks close drawers before the mount is disposed, and the email test also deletes the
 * domain it stored.
 */
namespace Valdarex.WinUI.SelfTest;

using Valdarex.Auth.Abstractions;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Settings;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Runs the self-test suites.
/// </summary>
public static partial class ShellSelfTest
{
    // Opens the new-currency form through the real Shell and drawer stack, confirms it empty, and
    // checks that the form reports an error and that the drawer stayed open.
    private static async Task<string?> RunDefinitionFormValidationTestAsync(IServiceProvider services)
    {
        NomenclatorsMount mount = await MountNomenclatorsAsync(services);

        // The outer try still disposes the mount if closing drawers throws in the inner finally.
        try
        {
            try
            {
                if (mount.Page?.ViewModel == null)
                {
                    return "the Nomencladores page did not mount";
                }

                mount.Page.ViewModel.SetTabCommand.Execute("currencies");
                object? currenciesPage = mount.Page.ViewModel.CurrentTabViewModel;
                CurrenciesViewModel? currenciesVm = currenciesPage as CurrenciesViewModel;
                if (currenciesVm == null)
                {
                    return "the currencies tab has no CurrenciesViewModel";
                }

                // Running the command while IsBusy is set would act on a tab that has not finished
                // loading.
                if (!await WaitUntilAsync(() => !currenciesVm.IsBusy, 2))
                {
                    return "CurrenciesViewModel never initialised";
                }

                // The add command is started but not awaited: it stays pending while its drawer is
                // open, so its completion is later read as a sign that the drawer closed.
                Task sideEffectSave = currenciesVm.AddCurrencyCommand.ExecuteAsync(null);
                // The wait ends when a drawer opens or when the command finishes, so a command
                // that returns without a drawer is reported by the checks below rather than as a
                // timeout.
                if (!await WaitUntilAsync(() => mount.Shell.DrawerStack.Count > 0 || sideEffectSave.IsCompleted, 2))
                {
                    return "Nueva moneda neither opened a drawer nor completed";
                }

                if (sideEffectSave.IsFaulted)
                {
                    return "Nueva moneda threw " + (sideEffectSave.Exception?.GetBaseException().Message ?? "<unknown>");
                }

                // The newest drawer is the last element of DrawerStack, so the currency dialog
                // must sit on top.
                if (mount.Shell.DrawerStack.Count == 0 || mount.Shell.DrawerStack[mount.Shell.DrawerStack.Count - 1].ViewModel is not CurrencyDialogViewModel currencyVm)
                {
                    return "the top drawer is not a CurrencyDialogViewModel";
                }

                currencyVm.ConfirmCommand.Execute(null);
                // The short pause lets validation settle before HasError and the add task are
                // read.
                await Task.Delay(100);

                if (!currencyVm.HasError)
                {
                    return "an empty currency form was accepted without an error";
                }
                else if (sideEffectSave.IsCompleted)
                {
                    return "the drawer closed on an invalid form";
                }

                return null;
            }
            finally
            {
                // Drawers are closed on every path, including early returns, so none outlives the
                // test.
                await CloseAllDrawersAsync(mount.Shell);
            }
        }
        finally
        {
            mount.Dispose();
        }
    }

    /// <summary>
    /// Adds an email domain through the shared name editor with padded, upper-case input and
    /// checks that it is stored normalized; the added test domain is removed afterwards.
    /// </summary>
    private static async Task<string?> RunEmailDomainFormValidationTestAsync(IServiceProvider services)
    {
        NomenclatorsMount mount = await MountNomenclatorsAsync(services);

        try
        {
            // The repository and session are resolved before the inner try, so the cleanup in its
            // finally can use them.
            IEmailDomainRepository repository = mount.Scope.ServiceProvider.GetRequiredService<IEmailDomainRepository>();
            Guid organizationId = mount.Scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Services.ISessionService>().OrganizationId;
            // The "N" format gives 32 lowercase hex digits without hyphens, so the domain is
            // unique and already lowercase, which lets it be the exact normalized value.
            string domain = "selftest-" + Guid.NewGuid().ToString("N") + ".example";

            try
            {
                if (mount.Page?.ViewModel == null)
                {
                    return "the Nomencladores page did not mount";
                }

                mount.Page.ViewModel.SetTabCommand.Execute("email-domains");
                object? page = mount.Page.ViewModel.CurrentTabViewModel;
                EmailDomainsViewModel? emailDomainsViewModel = page as EmailDomainsViewModel;
                if (emailDomainsViewModel == null)
                {
                    return "the email-domains tab has no EmailDomainsViewModel";
                }

                if (!await WaitUntilAsync(() => !emailDomainsViewModel.IsBusy, 2))
                {
                    return "EmailDomainsViewModel never initialised";
                }

                Task sideEffectSave = emailDomainsViewModel.AddCommand.ExecuteAsync(null);
                if (!await WaitUntilAsync(() => mount.Shell.DrawerStack.Count > 0 || sideEffectSave.IsCompleted, 2))
                {
                    return "Nuevo neither opened a drawer nor completed";
                }

                if (mount.Shell.DrawerStack.Count == 0 || mount.Shell.DrawerStack[mount.Shell.DrawerStack.Count - 1].ViewModel is not SimpleNameDialogViewModel nameVm)
                {
                    return "the top drawer is not a SimpleNameDialogViewModel";
                }

                // For example " @SELFTEST-1A2B….EXAMPLE " should be stored as
                // "selftest-1a2b….example": trimmed, without the "@", and lowercased.
                nameVm.Name = " @" + domain.ToUpperInvariant() + " ";
                nameVm.ConfirmCommand.Execute(null);
                // Valid input must close the drawer, unlike the invalid currency form in the other
                // test.
                if (!await WaitUntilAsync(() => mount.Shell.DrawerStack.Count == 0, 2))
                {
                    return "the drawer did not close after Confirm";
                }

                // The fault check comes after the drawer closes because only then has the add
                // command run its save.
                if (sideEffectSave.IsFaulted) return "saving threw " + (sideEffectSave.Exception?.GetBaseException().Message ?? "<unknown>");
                // Ordinal comparison makes a stored entry that still has padding, an "@" or upper
                // case fail the check.
                if (!emailDomainsViewModel.Domains.Any(domainEntity => StringComparer.Ordinal.Equals(domainEntity.Domain, domain)))
                {
                    return "the new domain is not stored normalized in EmailDomainsViewModel.Domains";
                }

                return null;
            }
            finally
            {
                IReadOnlyList<Valdarex.Auth.Entities.EmailDomain> before;
                before = await repository.GetAllAsync(organizationId, true);
                // Every entry that matches the generated domain is deleted, so a repeated add is
                // removed too.
                foreach (Valdarex.Auth.Entities.EmailDomain added in before!.Where(emailDomain => StringComparer.Ordinal.Equals(emailDomain.Domain, domain)))
                {
                    await repository.DeleteAsync(added.Id);
                }

                await CloseAllDrawersAsync(mount.Shell);
            }
        }
        finally
        {
            // Dispose runs last, after the drawers are closed and the test domain is deleted.
            mount.Dispose();
        }
    }
}
