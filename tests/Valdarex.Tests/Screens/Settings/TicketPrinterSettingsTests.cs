using Valdarex.Ui.Core.Services.Printing;
using Xunit;

namespace Valdarex.Tests.Screens.Settings;

/// <summary>J82: choosing and testing the ticket printer on the settings screen's dispositivos tab.</summary>
public sealed class TicketPrinterSettingsTests
{
    [Fact]
    public async Task The_chosen_printer_is_kept_and_gets_the_test_ticket()
    {
        var printer = new MachinePrinters("Termica 80", "Oficina");
        await using var host = new SettingsScreensHost(printer);
        await host.InstallAsync();
        var screen = await host.OpenAsync();
        screen.SetTabCommand.Execute("dispositivos");
        Assert.True(screen.ShowTicketPrinterCard);
        Assert.Equal(["", "Termica 80", "Oficina"], screen.TicketPrinters.Select(o => o.Value));
        Assert.False(screen.HasTicketPrinter);

        screen.SelectedTicketPrinter = "Termica 80";
        await screen.TicketPrinterSaved;
        await screen.TestTicketPrinterCommand.ExecuteAsync(null);

        Assert.Equal(("Termica 80", "Str_Settings_TicketPrinterTestTitle"), Assert.Single(printer.Printed));
        Assert.Equal("Str_Settings_TicketPrinterTestOk", screen.TicketPrinterStatus);
        var again = await host.OpenAsync();
        Assert.Equal("Termica 80", again.SelectedTicketPrinter);
        Assert.Equal("Termica 80", again.SelectedTicketPrinterOption?.Label);
    }

    [Fact]
    public async Task A_saved_printer_no_longer_installed_stays_listed_and_chosen()
    {
        var printer = new MachinePrinters("Termica 80");
        await using var host = new SettingsScreensHost(printer);
        await host.InstallAsync();
        var screen = await host.OpenAsync();
        screen.SelectedTicketPrinter = "Vieja";
        await screen.TicketPrinterSaved;

        var again = await host.OpenAsync();

        Assert.Equal(["", "Termica 80", "Vieja"], again.TicketPrinters.Select(o => o.Value));
        Assert.Equal("Vieja", again.SelectedTicketPrinter);
        Assert.Equal("Str_Settings_TicketPrinterMissing", again.SelectedTicketPrinterOption?.Label);
    }

    [Fact]
    public async Task A_failed_test_ticket_says_why()
    {
        var printer = new MachinePrinters("Termica 80") { Failure = "sin papel" };
        await using var host = new SettingsScreensHost(printer);
        await host.InstallAsync();
        var screen = await host.OpenAsync();
        screen.SelectedTicketPrinter = "Termica 80";

        await screen.TestTicketPrinterCommand.ExecuteAsync(null);

        Assert.Equal("Str_Settings_TicketPrinterTestFailed", screen.TicketPrinterStatus);
    }

    [Fact]
    public async Task Where_printers_cannot_be_listed_the_card_stays_hidden()
    {
        await using var host = new SettingsScreensHost();
        await host.InstallAsync();
        var screen = await host.OpenAsync();

        screen.SetTabCommand.Execute("dispositivos");

        Assert.False(screen.ShowTicketPrinterCard);
        Assert.Empty(screen.TicketPrinters);
    }

    /// <summary>The printers installed on this machine, as the host's printer service lists them.</summary>
    private sealed class MachinePrinters(params string[] installed) : ITicketPrinter
    {
        public List<(string Printer, string Title)> Printed { get; } = [];

        public string? Failure { get; init; }

        public bool IsSupported => true;

        public IReadOnlyList<string> InstalledPrinters() => installed;

        public Task PrintAsync(string printerName, PrintDocumentModel document, string title)
        {
            if (Failure is not null) throw new InvalidOperationException(Failure);
            Printed.Add((printerName, title));
            return Task.CompletedTask;
        }
    }
}
