/*
 * Tests the ticket printer card on the dispositivos tab. Each test builds its own
 * SettingsScreensHost, so the class has no shared state and the third test can pass in a printer
 * of its own. The list offers an empty choice first, then the printers the composition reports,
 * here only the console printer. A saved name that is no longer reported is appended and labelled
 * as missing. Selecting a printer saves it asynchronously, so the tests await TicketPrinterSaved
 * before reading it back or printing.
 */
using Valdarex.HeadlessShell;
using Valdarex.Ui.Core.Services.Printing;
using Xunit;

namespace Valdarex.Tests.Screens.Settings;

/// <summary>
/// Choosing and testing the ticket printer on the settings screen's dispositivos tab, with the
/// printers the stand-in shell's composition lists (its one printer, the console).
/// </summary>
public sealed class TicketPrinterSettingsTests
{
    /// <summary>
    /// The console printer is the only printer the default composition lists.
    /// </summary>
    private const string Printer = TextTicketPrinter.ConsolePrinter;

    [Fact]
    public async Task The_chosen_printer_is_kept_and_gets_the_test_ticket()
    {
        await using var host = new SettingsScreensHost();
        await host.InstallAsync();
        var screen = await host.OpenAsync();
        screen.SetTabCommand.Execute("dispositivos");
        Assert.True(screen.ShowTicketPrinterCard);
        // The leading empty value is the choice of no printer, which is also why HasTicketPrinter
        // starts out false.
        Assert.Equal(["", Printer], screen.TicketPrinters.Select(o => o.Value));
        Assert.False(screen.HasTicketPrinter);

        screen.SelectedTicketPrinter = Printer;
        // The selection is saved in the background; awaiting this task keeps the test ticket and
        // the reopen from running before the save finishes.
        await screen.TicketPrinterSaved;
        await screen.TestTicketPrinterCommand.ExecuteAsync(null);

        // The console printer writes the test ticket into the host's Shown text, title line first.
        Assert.Contains("---- print: Str_Settings_TicketPrinterTestTitle ----", host.Shown.ToString());
        Assert.Contains("Str_Settings_TicketPrinter: " + Printer, host.Shown.ToString());
        Assert.Equal("Str_Settings_TicketPrinterTestOk", screen.TicketPrinterStatus);
        var again = await host.OpenAsync();
        Assert.Equal(Printer, again.SelectedTicketPrinter);
        Assert.Equal(Printer, again.SelectedTicketPrinterOption?.Label);
    }

    [Fact]
    public async Task A_saved_printer_no_longer_installed_stays_listed_and_chosen_and_its_test_ticket_fails()
    {
        await using var host = new SettingsScreensHost();
        await host.InstallAsync();
        var screen = await host.OpenAsync();
        // Vieja is a printer name the composition does not report.
        screen.SelectedTicketPrinter = "Vieja";
        await screen.TicketPrinterSaved;

        var again = await host.OpenAsync();
        await again.TestTicketPrinterCommand.ExecuteAsync(null);

        // The missing printer is added after the reported ones, so the saved choice can still be
        // shown.
        Assert.Equal(["", Printer, "Vieja"], again.TicketPrinters.Select(o => o.Value));
        Assert.Equal("Vieja", again.SelectedTicketPrinter);
        Assert.Equal("Str_Settings_TicketPrinterMissing", again.SelectedTicketPrinterOption?.Label);
        Assert.Equal("Str_Settings_TicketPrinterTestFailed", again.TicketPrinterStatus);
    }

    [Fact]
    public async Task Where_printers_cannot_be_listed_the_card_stays_hidden()
    {
        // The host adds NoTicketPrinter after the composition, and the container resolves the last
        // registration of a single service, so it replaces the console printer.
        await using var host = new SettingsScreensHost(new NoTicketPrinter());
        await host.InstallAsync();
        var screen = await host.OpenAsync();

        screen.SetTabCommand.Execute("dispositivos");

        Assert.False(screen.ShowTicketPrinterCard);
        Assert.Empty(screen.TicketPrinters);
    }
}
