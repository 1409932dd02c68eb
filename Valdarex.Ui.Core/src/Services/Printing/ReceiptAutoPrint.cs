/*
 * Makes one best-effort receipt print: it checks printer support, reads the selected printer name,
 * loads the organization's business name in its own scope, then builds the document from that name
 * and sends it. Every exception along the way, including one thrown by the build callback, becomes
 * a failed outcome, so printing never holds up a sale.
 */
using System;
using System.Threading.Tasks;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// The post-sale "just print it" attempt — platform-free: the platform owns the
/// injected <see cref="ITicketPrinter"/> and the <see cref="IServiceScopeFactory"/>.
/// ViewModels compose the document off this call.
/// </summary>
public sealed class ReceiptAutoPrint(
    ITicketPrinter printer,
    TicketPrinterSetting setting,
    IServiceScopeFactory scopeFactory,
    ISessionService session)
{
    /// <summary>
    /// Prints a pre-built <paramref name="document"/> to the selected ticket printer — the single-doc
    /// convenience over the deferred overload.
    /// </summary>
    public Task<AutoPrintOutcome> TryPrintAsync(PrintDocumentModel document, string title) =>
        TryPrintAsync(_ => document, title);

    /// <summary>
    /// Best-effort auto-print of a document composed AFTER the business name is loaded — the name
    /// comes from the "app"/"business_name" setting (blank when unset), loaded in a fresh scope
    /// because the caller's scope may already be disposed when the auto-print task body starts.
    /// Returns <see cref="AutoPrintOutcome.NotConfigured"/> when the printer is unsupported or none
    /// is selected, <see cref="AutoPrintOutcome.Printed"/> on success, or
    /// <see cref="AutoPrintOutcome.Failed"/> carrying the exception (the caller logs). Never throws.
    /// </summary>
    public async Task<AutoPrintOutcome> TryPrintAsync(Func<string, PrintDocumentModel> build, string title)
    {
        try
        {
            // Checked first, so an unsupported platform never reads settings.
            if (!printer.IsSupported)
            {
                return AutoPrintOutcome.NotConfigured;
            }

            var name = await setting.GetAsync();
            if (name is null)
            {
                return AutoPrintOutcome.NotConfigured;
            }

            string businessName;
            // The scope is disposed before printing starts, so the repository is not held across
            // the print call.
            using (var scope = scopeFactory.CreateScopeWithSession(session))
            {
                var repo = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
                // A missing setting and a null payload both fall back to an empty business name.
                businessName = (await repo.GetAsync(session.OrganizationId, "app", "business_name",
                        SettingScope.Organization))?.Payload
                    ?? string.Empty;
            }

            // The build callback runs only here, inside the try, so a document that fails to
            // compose reports Failed just like a print error.
            await printer.PrintAsync(name, build(businessName), title);
            return AutoPrintOutcome.Printed;
        }
        catch (Exception ex)
        {
            return AutoPrintOutcome.Failed(ex);
        }
    }
}
