using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// The SELF_TEST=2 guards of Ventas por producto and Reportes (manager tier, no sales
/// history).
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
	/// Ventas por producto opens through the shell's navigation: its page carries a
	/// ViewModel, finishes its first load without an error, lays out, offers a manager
	/// with costs.view at least 13 columns and draws one header cell per column.
	/// </summary>
	private static async Task<string?> SalesByProductOpensAsync(IServiceProvider services)
	{
		var shellScope = services.CreateScope();
		try
		{
			var (window, shell, navigation, failure) = await OpenShellWindowAsync(services, shellScope);

			try
			{
				if (failure is not null) return failure;

				navigation!.NavigateTo<SalesByProductViewModel>();
				var page = await WaitForDescendantAsync<SalesByProductPage>(window!.Content);
				var vm = page?.ViewModel;
				if (vm is null)
					return "navigating to Ventas por producto did not put a SalesByProductPage " +
						"with its ViewModel in the frame";

				// One load is enough to draw every header cell.
				if (!await WaitLongAsync(() => vm.SortOptions.Count > 0 && !vm.IsLoading))
					return "Ventas por producto never finished its first load";
				await Task.Delay(150);
				if (vm.ErrorMessage.Length > 0)
					return "Ventas por producto loaded with an error: " + vm.ErrorMessage;
				if (page!.XamlRoot is null) return "the page never laid out";

				// A manager with costs.view gets the full set of columns.
				if (vm.Columns.Count < 13)
					return $"the ViewModel offers only {vm.Columns.Count} columns for a " +
						"manager with costs.view";

				var header = (ItemsRepeater)page.FindName("HeaderRepeater");
				bool HeaderDrawn() =>
					header.ItemsSourceView?.Count == vm.Columns.Count;

				if (!await WaitUntilAsync(HeaderDrawn, seconds: 2))
					return $"the header draws {header.ItemsSourceView?.Count} cells " +
						$"for {vm.Columns.Count} columns";

				return null;
			}
			finally
			{
				CloseShellWindow(window!, shell!, navigation!);
			}
		}
		finally
		{
			shellScope.Dispose();
		}
	}

    /// <summary>
    /// A ReportsPage mounted through its real shell route, paired with the three sales this
    /// guard just wrote: one delivered at 25.00, one cancelled at 11.00, one waiting 13.00
    /// on a transfer. Each sale is read back through the sale repository, so the proof below
    /// is the VM's own list, not a literal invented by the test.
    /// </summary>
    private sealed record ReportsFixture(Sale Delivered, Sale Cancelled, Sale Pending,
        string DeliveredNumber, string CancelledNumber, string PendingNumber);

    /// <summary>
    /// The page through its real route: opening the route and waiting for the element,
    /// not a detached page laid out by hand. The route takes no parameters and the page
    /// generates its report on open; <paramref name="regenerate"/> then presses the page's
    /// own "Generar" once that first load is done.
    /// </summary>
    private static async Task<(ShellWindow? Window, ShellViewModel? Shell,
        WinUiNavigationService? Navigation, ReportsPage? Page, string? Failure)>
        MountReportsAsync(IServiceProvider services, IServiceScope shellScope, bool regenerate = false)
    {
        var (window, shell, navigation, failure) = await OpenShellWindowAsync(services, shellScope);
        if (failure is not null) return (window, shell, navigation, null, failure);

        navigation!.NavigateTo<ReportsViewModel>();

        var page = await WaitForDescendantAsync<ReportsPage>(window!.Content);
        if (page is null)
            return (window, shell, navigation, null,
                "navigating to Reportes did not put a ReportsPage in the workspace");
        if (regenerate && page.ViewModel is { } vm
            && await WaitLongAsync(() => vm.IsFirstLoadDone && !vm.IsLoading))
            await vm.GenerateCommand.ExecuteAsync(null);
        return (window, shell, navigation, page, null);
    }

    /// <summary>
    /// Writes the three sales of a <see cref="ReportsFixture"/> into the isolated copy
    /// through the SaleService the POS terminal runs, then reads them back through the
    /// sale repository.
    /// </summary>
	private static async Task<(ReportsFixture? Fixture, string? Failure)>
		WriteReportsSalesAsync(IServiceProvider services)
	{
		var guard = DatabaseIsAnIsolatedCopy(services);
		if (guard is not null) return (null, guard);
		RestoreSessionIfNeeded(services);

		var session = services.GetRequiredService<ISessionService>();
		var scope = services.CreateScope();
		try
		{
			var sp = scope.ServiceProvider;
			var baseCurrency = await sp.GetRequiredService<ICurrencyRepository>()
				.GetBaseAsync(session.OrganizationId);
			if (baseCurrency is null)
				return (null, "the copy has no base currency");

			// A shift the transfer payment hangs off.
			var openShifts = await sp.GetRequiredService<IShiftRepository>()
				.GetAllAsync(session.OrganizationId);
			var shift = openShifts.Count > 0 ? openShifts[0] : null;
			if (shift is null)
				return (null, "the copy has no shift to hang a transfer payment on");

			// Real sales through the SaleService the POS terminal runs, so every link the
			// reports page reads is the shape the product itself writes.
			var saleService = sp.GetRequiredService<ISaleService>();

			Sale NewSale(decimal total) => new()
			{
				OrganizationId = session.OrganizationId,
				Total = total,
				Fulfilment = SaleFulfilment.Delivered,
				CreatedByUserId = session.UserId,
				RegisteredInShiftId = shift.Id,
				CurrencyId = baseCurrency.Id,
				AppliedExchangeRate = 1m
			};

			var delivered = NewSale(25m);
			delivered.Items.Add(new SaleItem
			{
				SaleId = delivered.Id,
				Description = "E38 reports delivered",
				Quantity = 1m,
				UnitPrice = 25m,
				Subtotal = 25m
			});
			await saleService.CreateAsync(delivered);

			var cancelled = NewSale(11m);
			cancelled.Items.Add(new SaleItem
			{
				SaleId = cancelled.Id,
				Description = "E38 reports cancelled",
				Quantity = 1m,
				UnitPrice = 11m,
				Subtotal = 11m
			});
			await saleService.CreateAsync(cancelled);
			await saleService.CancelAsync(cancelled.Id, userId: session.UserId, reason: "E38 reports self-test");

			var pending = NewSale(13m);
			pending.Items.Add(new SaleItem
			{
				SaleId = pending.Id,
				Description = "E38 reports pending",
				Quantity = 1m,
				UnitPrice = 13m,
				Subtotal = 13m
			});
			pending.Payments.Add(new SalePayment
			{
				OrganizationId = session.OrganizationId,
				SaleId = pending.Id,
				ShiftId = shift.Id,
				Method = PaymentMethod.Transfer,
				Amount = 13m,
				CurrencyId = baseCurrency.Id,
				AppliedRate = 1m
			});
			await saleService.CreateAsync(pending);

			// Read back through the repository, so the fixture's truth and the page's list
			// cannot drift apart.
			var saleRepo = sp.GetRequiredService<ISaleRepository>();
			var deliveredRead = await saleRepo.GetByIdAsync(delivered.Id);
			var cancelledRead = await saleRepo.GetByIdAsync(cancelled.Id);
			var pendingRead = await saleRepo.GetByIdAsync(pending.Id);
			if (deliveredRead is null || cancelledRead is null || pendingRead is null)
				return (null, "a sale this guard just wrote could not be read back");
			// A written fact about the test fixture, not the product under test: the
			// pending sale is a transfer with no confirmation by construction.
			if (pendingRead.PaymentState != PaymentState.SettledUnconfirmed)
				return (null, $"the transfer sale reads as {pendingRead.PaymentState}, not " +
					"SettledUnconfirmed - the fixture does not model a pending payment");

			return (new ReportsFixture(deliveredRead, cancelledRead, pendingRead,
				SalePresentation.Number(deliveredRead), SalePresentation.Number(cancelledRead),
				SalePresentation.Number(pendingRead)), null);
		}
		finally
		{
			scope.Dispose();
		}
	}

    /// <summary>
    /// Soft-deletes the fixture's sales directly: DeletedAt is set on each sale that can
    /// still be read and the sale is saved through the repository.
    /// </summary>
	private static async Task SoftDeleteReportsSalesAsync(IServiceProvider services, ReportsFixture? fixture)
	{
		if (fixture is null) return;
		var scope = services.CreateScope();
		try
		{
			var repo = scope.ServiceProvider.GetRequiredService<ISaleRepository>();
			foreach (var id in new[] { fixture.Delivered.Id, fixture.Cancelled.Id, fixture.Pending.Id })
			{
				var sale = await repo.GetByIdAsync(id);
				if (sale is null) continue;
				sale.DeletedAt = DateTime.UtcNow;
				await repo.SaveAsync(sale);
			}
		}
		finally
		{
			scope.Dispose();
		}
	}

    /// <summary>
    /// The row number TextBlocks the table has painted, in order - the first TextBlock of
    /// each row's grid, so this reads the page's result off what it drew.
    /// </summary>
	private static List<TextBlock> ReportsRowNumbers(ReportsPage page)
	{
		var result = new List<TextBlock>();
		var repeater = FindDescendant<ItemsRepeater>((DependencyObject)page.FindName("SalesTable"));
		if (repeater is null || page.ViewModel is null) return result;
		for (var i = 0; i < page.ViewModel.Sales.Count; i++)
		{
			if (repeater.TryGetElement(i) is not Border rowCard) continue;
			var rowGrid = rowCard.Child as Grid;
			var number = rowGrid?.Children.OfType<TextBlock>().FirstOrDefault();
			if (number is not null) result.Add(number);
		}
		return result;
	}

	private static Grid? ReportsRowOf(ReportsPage page, string number)
		=> ReportsRowNumbers(page).Find(t => t.Text == number)?.Parent as Grid;

    /// <summary>
    /// The Reportes route opens its page in the shell: the active section reads "reports",
    /// the page lays out, and the window's pending-payments badge follows the shell's count.
    /// </summary>
	private static async Task<string?> ReportsEntryOpensThePageAsync(IServiceProvider services)
	{
		var shellScope = services.CreateScope();
		try
		{
			var (window, shell, navigation, page, failure) =
				await MountReportsAsync(services, shellScope, regenerate: false);
			try
			{
				if (failure is not null) return failure;
				if (shell!.ActiveSection != "reports")
					return $"the shell's active section is \"{shell.ActiveSection}\", not \"reports\"";
				if (page!.XamlRoot is null) return "the page never laid out";

				var badge = (InfoBadge)((FrameworkElement)window!.Content).FindName("PendingPaymentsBadge");
				shell.PendingPaymentsCount = 3;
				bool BadgeShowsThree() => badge.Visibility == Visibility.Visible && badge.Value == 3;
				if (!await WaitUntilAsync(BadgeShowsThree, seconds: 2))
					return $"with 3 payments pending the badge is {badge.Visibility} with value {badge.Value}";

				shell.PendingPaymentsCount = 0;
				if (!await WaitUntilAsync(() => badge.Visibility == Visibility.Collapsed, seconds: 2))
					return "with no payment pending the badge is still showing";

				return null;
			}
			finally
			{
				CloseShellWindow(window!, shell!, navigation!);
			}
		}
		finally
		{
			shellScope.Dispose();
		}
	}

    /// <summary>
    /// The Start dashboard's "VER TODO" link on the manager's weekly-sales chart opens the
    /// Reportes section, so the shortcut is not the only road in.
    /// </summary>
	private static async Task<string?> ReportsDashboardLinkAsync(IServiceProvider services)
	{
		var shellScope = services.CreateScope();
		try
		{
			var (window, shell, navigation, page, failure) = await MountDashboardAsync(services, shellScope);

			try
			{
				if (failure is not null) return failure;

				// Ventas semanales has no data in a fresh copy, but its SectionHeader still
				// carries the link's command - the bound model, not the painted pixels.
				var weekHeader = (SectionHeader)page!.FindName("ManagerWeekHeader")!;
				var command = weekHeader.ActionCommand;
				if (command is null || !command.CanExecute(null))
					return "\"VER TODO\" on the manager's weekly chart has no executable " +
						"command though Reportes exists";

				command.Execute(null);
				if (!await WaitUntilAsync(() => shell!.ActiveSection == "reports", seconds: 2))
					return $"\"VER TODO\" left the shell in \"{shell!.ActiveSection}\", not \"reports\"";
				if (!await WaitUntilAsync(() => shell!.CurrentViewModel is ReportsViewModel, seconds: 2))
					return "\"VER TODO\" did not open the Reportes ViewModel";

				return null;
			}
			finally
			{
				CloseShellWindow(window!, shell!, navigation!);
			}
		}
		finally
		{
			shellScope.Dispose();
		}
	}

    /// <summary>
    /// The table holds the seeded delivered sale at its number, and the headline cards
    /// paint the ViewModel's own totals - derived, not numbers the test invents.
    /// </summary>
	private static async Task<string?> ReportsTableAndKpisAsync(IServiceProvider services)
	{
		var (fixture, failure) = await WriteReportsSalesAsync(services);
		if (failure is not null) return failure;
		var shellScope = services.CreateScope();
		try
		{
			var (window, shell, navigation, page, mountFailure) =
				await MountReportsAsync(services, shellScope, regenerate: true);
			try
			{
				if (mountFailure is not null) return mountFailure;
				var vm = page!.ViewModel!;

				bool TableDrawn()
				{
					var rows = ReportsRowNumbers(page);
					return rows.Exists(t => t.Text == fixture!.DeliveredNumber);
				}
				if (!await WaitUntilAsync(TableDrawn, seconds: 2))
					return $"the delivered sale {fixture!.DeliveredNumber} never got a painted row " +
						$"({ReportsRowNumbers(page).Count} row(s) painted, {vm.Sales.Count} in the ViewModel)";

				// The ViewModel's own totals, before the page is asked to echo them.
				if (vm.SaleCount < 1 || vm.TotalSold <= 0m)
					return $"the ViewModel reports SaleCount={vm.SaleCount}, TotalSold={vm.TotalSold} " +
						"with a delivered sale in range";

				// Strings held equal, not decimals compared: whatever FormatMoney turns this
				// ViewModel's own number into is what the page must draw.
				string? Value(string card) => (page.FindName(card) as KpiCard)?.Value;
				string? Caption(string card) => (page.FindName(card) as KpiCard)?.Caption;
				bool SoldCardDrew()
					=> Value("KpiSold") == ReportsPage.FormatMoney(vm.TotalSold);
				if (!await WaitUntilAsync(SoldCardDrew, seconds: 2))
					return $"the \"Vendido\" card shows \"{Value("KpiSold")}\", " +
						$"the ViewModel holds {ReportsPage.FormatMoney(vm.TotalSold)}";

				if (Value("KpiCount") != ReportsPage.FormatCount(vm.SaleCount))
					return $"the \"Ventas\" card shows \"{Value("KpiCount")}\", " +
						$"the ViewModel holds {vm.SaleCount}";
				// "Cobrado" and "Ticket medio" are the captions under the "Vendido" and
				// "Ventas" cards.
				if (Caption("KpiSold") != vm.KpiSoldCaption)
					return $"the \"Cobrado\" caption shows \"{Caption("KpiSold")}\", " +
						$"the ViewModel holds \"{vm.KpiSoldCaption}\" for {vm.TotalCollected}";
				if (Caption("KpiCount") != vm.KpiCountCaption)
					return $"the \"Ticket medio\" caption shows \"{Caption("KpiCount")}\", " +
						$"the ViewModel holds \"{vm.KpiCountCaption}\" for {vm.AverageTicket}";

				return null;
			}
			finally
			{
				CloseShellWindow(window!, shell!, navigation!);
				await SoftDeleteReportsSalesAsync(services, fixture);
			}
		}
		finally
		{
			shellScope.Dispose();
		}
	}

    /// <summary>
    /// One screen of the Reportes section into LocalAppData\Valdarex\shots, overwritten per
    /// run. Off the guard's path entirely, so a capture failure never answers a guard.
    /// </summary>
	private static async Task SaveShotAsync(FrameworkElement element, string name)
	{
		try
		{
			var folder = Directory.CreateDirectory(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"Valdarex", "shots")).FullName;
			var rtb = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
			await rtb.RenderAsync(element);
			var pixels = await rtb.GetPixelsAsync();
			var bytes = pixels.ToArray();
			using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
			var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
				Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
			encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
				Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
				(uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, bytes);
			await encoder.FlushAsync();
			var storageFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(folder);
			var file = await storageFolder.CreateFileAsync(name + ".png",
				Windows.Storage.CreationCollisionOption.ReplaceExisting);
			using var stream2 = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
			await Windows.Storage.Streams.RandomAccessStream.CopyAndCloseAsync(
				stream.GetInputStreamAt(0), stream2.GetOutputStreamAt(0));
		}
		catch
		{
			// Evidence only, like the shell's own capture.
		}
	}

    /// <summary>
    /// Each row's status chip reads its sale's state, and the row's Anular button is hidden
    /// on the cancelled sale and visible on the delivered one.
    /// </summary>
	private static async Task<string?> ReportsChipAndCancelButtonAsync(IServiceProvider services)
	{
		var (fixture, failure) = await WriteReportsSalesAsync(services);
		if (failure is not null) return failure;
		var shellScope = services.CreateScope();
		try
		{
			var (window, shell, navigation, page, mountFailure) =
				await MountReportsAsync(services, shellScope, regenerate: true);
			try
			{
				if (mountFailure is not null) return mountFailure;
				if (!await WaitUntilAsync(
					() => ReportsRowOf(page!, fixture!.CancelledNumber) is not null
						&& ReportsRowOf(page!, fixture.DeliveredNumber) is not null,
					seconds: 2))
					return "the delivered and the cancelled sale never both got a painted row";

				var cancelledRow = ReportsRowOf(page!, fixture!.CancelledNumber)!;
				var cancelledChip = FindDescendant<StatusPill>(cancelledRow);
				if (cancelledChip?.Text != Localized("Str_Reports_SaleCancelled"))
					return $"the cancelled sale's chip says \"{cancelledChip?.Text}\", " +
						$"not \"{Localized("Str_Reports_SaleCancelled")}\"";
				var cancelledButton = FindAllDescendants<Button>(cancelledRow)
					.FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "Reports.CancelSale");
				if (cancelledButton is null)
					return "the row has no Anular button to hide (the guard would pass in a vacuum)";
				if (cancelledButton.Visibility == Visibility.Visible)
					return "the cancelled sale still shows its Anular button";

				var deliveredRow = ReportsRowOf(page!, fixture.DeliveredNumber)!;
				var deliveredChip = FindDescendant<StatusPill>(deliveredRow);
				if (deliveredChip?.Text != Localized("Str_Reports_SaleActive"))
					return $"the delivered sale's chip says \"{deliveredChip?.Text}\", " +
						$"not \"{Localized("Str_Reports_SaleActive")}\"";
				var deliveredButton = FindAllDescendants<Button>(deliveredRow)
					.FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "Reports.CancelSale");
				if (deliveredButton is null || deliveredButton.Visibility != Visibility.Visible)
					return "the delivered sale has no visible Anular button";

				return null;
			}
			finally
			{
				CloseShellWindow(window!, shell!, navigation!);
				await SoftDeleteReportsSalesAsync(services, fixture);
			}
		}
		finally
		{
			shellScope.Dispose();
		}
	}

    /// <summary>
    /// The "Pendientes de pago" switch on the page's own ToggleSwitch does what its line
    /// promises: OnlyPendingPayments on the ViewModel, a list narrowed to the sales whose
    /// payment is still unconfirmed, and a table repaint off that list.
    /// </summary>
	private static async Task<string?> ReportsPendingToggleAsync(IServiceProvider services)
	{
		var (fixture, failure) = await WriteReportsSalesAsync(services);
		if (failure is not null) return failure;
		var shellScope = services.CreateScope();
		try
		{
			var (window, shell, navigation, page, mountFailure) =
				await MountReportsAsync(services, shellScope, regenerate: true);
			try
			{
				if (mountFailure is not null) return mountFailure;
				var vm = page!.ViewModel!;

				var before = vm.Sales.Count;
				if (!vm.Sales.Any(s => s.Id == fixture!.Delivered.Id)
					|| !vm.Sales.Any(s => s.Id == fixture.Pending.Id))
					return "the unfiltered list does not hold both the delivered and the pending sale";

				var toggle = (ToggleSwitch)page.FindName("PendingToggle");
				toggle.IsOn = true;
				if (!await WaitUntilAsync(() => vm.OnlyPendingPayments, seconds: 2))
					return "turning the switch on did not set OnlyPendingPayments on the ViewModel";
				if (vm.Sales.Count >= before)
					return $"the filter did not narrow the list ({before} before, {vm.Sales.Count} after)";
				if (vm.Sales.Any(s => s.PaymentState != PaymentState.SettledUnconfirmed))
					return "the narrowed list still holds a sale that is not waiting on a payment";
				if (!vm.Sales.Any(s => s.Id == fixture!.Pending.Id))
					return "the narrowed list lost the pending sale";

				// The table repaints off the narrowed list.
				bool Repainted()
					=> ReportsRowOf(page, fixture!.PendingNumber) is not null
						&& ReportsRowOf(page, fixture.DeliveredNumber) is null;
				if (!await WaitUntilAsync(Repainted, seconds: 2))
					return "the table did not repaint to the narrowed list";

				return null;
			}
			finally
			{
				CloseShellWindow(window!, shell!, navigation!);
				await SoftDeleteReportsSalesAsync(services, fixture);
			}
		}
		finally
		{
			shellScope.Dispose();
		}
	}
}
