using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
	// --- product tap --------------------------------------------------------

	private static async Task<string?> PosCobrarStatesAsync(IServiceProvider services)
	{
		RestoreSessionIfNeeded(services);

		using var shellScope = services.CreateScope();
		services.GetRequiredService<IDrawerHost>().SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());
		var cart = services.GetRequiredService<ICartService>();
		var navigation = services.GetRequiredService<WinUiNavigationService>();
		var prefix = Environment.GetEnvironmentVariable("COBRAR_SHOT_PREFIX") ?? "after";
		var failures = new List<string>();

		// Two widths run through one window sequence.
		foreach (var width in new[] { 1280, 360 })
		{
			cart.Clear();
			var frame = new Frame();
			var window = new Window { Content = frame };
			var looks = new Dictionary<string, (bool Sale, (byte B, byte G, byte R) Background)>();

			try
			{
				var mount = await MountPosForTapAsync(navigation, frame, window, width, 900);
				if (mount.Failure is not null)
				{
					failures.Add($"[{width}] {mount.Failure}");
					continue;
				}

				var page = mount.Page!;
				var vm = mount.Vm!;

				var row = vm.Products.FirstOrDefault(p => p.CanSell);
				if (row is null) return "no sellable product in this database";

				if (FindNamedElement(page, "CheckoutButton") is not Button button)
				{
					failures.Add($"[{width}] no Cobrar button");
					continue;
				}

				// A before run swaps in AppButtonTemplate first.
				if (prefix == "before" && Application.Current.Resources.TryGetValue("AppButtonTemplate", out var previousTemplate))
					button.Template = (ControlTemplate)previousTemplate;

				vm.HasActiveShift = true;

				await CaptureCheckoutAsync("carrito-vacio", expectSale: false);

				vm.AddToCartCommand.Execute(row);
				await CaptureCheckoutAsync("listo", expectSale: true);

				vm.HasActiveShift = false;
				await CaptureCheckoutAsync("sin-turno", expectSale: false);

				// One state of Cobrar: it is on exactly when a sale can be made, its background
				// differs from the other kind of state's, and the page is saved for the before/after review.
				async Task CaptureCheckoutAsync(string state, bool expectSale)
				{
					await Task.Delay(150);
					page.UpdateLayout();
					if (button.IsEnabled != expectSale)
						failures.Add($"[{width}] {state}: Cobrar is {(button.IsEnabled ? "on" : "off")}");

					var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
					await bitmap.RenderAsync(button);
					if (bitmap.PixelWidth == 0 || bitmap.PixelHeight == 0)
					{
						failures.Add($"[{width}] {state}: Cobrar is not drawn");
						return;
					}
					var pixels = System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.ToArray(await bitmap.GetPixelsAsync());
					var at = ((bitmap.PixelHeight / 2) * bitmap.PixelWidth + Math.Max(2, bitmap.PixelWidth / 25)) * 4;
					var background = (B: pixels[at], G: pixels[at + 1], R: pixels[at + 2]);
					foreach (var (other, look) in looks.Where(l => l.Value.Sale != expectSale))
					{
						if (Math.Abs(look.Background.R - background.R) + Math.Abs(look.Background.G - background.G) + Math.Abs(look.Background.B - background.B) < 48)
							failures.Add($"[{width}] Cobrar looks the same {state} as {other}");
					}
					looks[state] = (expectSale, background);

					await SavePngAsync(page, System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"cobrar-{prefix}-{state}-{width}.png"));
				}
			}
			finally
			{
				navigation.ClearFrame();
				window.Close();
				cart.Clear();
			}
		}

		return failures.Count == 0 ? null : string.Join("; ", failures);
	}

	private static async Task AddPosReorderPhotoChecksAsync(
		Func<string, Func<Task<string?>>, Task> checkAsync,
		IServiceProvider services)
	{
		await checkAsync("reorder.pos-drop-moves-a-tile-without-rebuilding-the-grid", () => PosDropDoesNotRebuildTheGridAsync(services));
	}

	/// <summary>
	/// A drop moves one tile without rebuilding the collection: the repeater raises
	/// no rebuild, no photo is reassigned, no tile stays dimmed, and every realized
	/// tile rests where its layout slot puts it.
	/// </summary>
	private static async Task<string?> PosDropDoesNotRebuildTheGridAsync(IServiceProvider services)
	{
		RestoreSessionIfNeeded(services);

		using var shellScope = services.CreateScope();
		services.GetRequiredService<IDrawerHost>().SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());
		var navigation = services.GetRequiredService<WinUiNavigationService>();
		var frame = new Frame();
		var window = new Window { Content = frame };

		try
		{
			// Off-screen, at a size wide enough for several rows of tiles.
			window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
			window.AppWindow.Resize(new Windows.Graphics.SizeInt32(1600, 1000));
			window.Activate();
			navigation.SetFrame(new FrameNavigationTarget(frame));
			navigation.NavigateTo<Valdarex.Ui.Core.Views.POS.PosViewModel>();

			if (frame.Content is not Valdarex.WinUI.Views.PosPage page)
				return "navigating to PosViewModel did not produce a PosPage";

			if (!await WaitUntilAsync(() => page.ViewModel.Products.Count > 0, 2))
				return "PosViewModel never loaded a product";

			var vm = page.ViewModel;

			if (!await WaitUntilAsync(() => page.ProductsScroll.ViewportWidth > 0, 2))
				return "the page never laid out";

			if (!vm.CanArrange)
				return "the session cannot arrange the grid";

			// Enter organize mode; CanReorderGrid is the gate the tile drag opens on.
			vm.ToggleArrangeCommand.Execute(null);

			if (!vm.CanReorderGrid)
				return "CanReorderGrid is false (a search or category filter is still set)";

			var repeater = FindNamedElement(page, "ProductsRepeater") as ItemsRepeater;
			if (repeater is null) return "no ProductsRepeater";

			if (!await WaitUntilAsync(() => PosReorderHarness.Realized(repeater).Count >= 4, 2))
				return "the grid realized fewer than 4 tiles";

			var positions = PosReorderHarness.Realized(repeater)
				.Select(repeater.GetElementIndex).Where(i => i >= 0).OrderBy(i => i).ToList();

			// Both tiles come from one pinned block, with a tile between them.
			int from = -1, to = -1;
			foreach (var a in positions)
			{
				var pair = positions.FirstOrDefault(b => b > a + 1 && vm.Products[b].IsPinned == vm.Products[a].IsPinned, -1);
				if (pair >= 0) { from = a; to = pair; break; }
			}

			if (from < 0)
				return $"no two realized tiles of one pinned block with a tile between them (realized indexes "
					+ $"[{string.Join(",", positions)}], pinned [{string.Join(",", positions.Select(i => vm.Products[i].IsPinned))}])";

			var moved = vm.Products[from];

			// Untimed warm-up first: the measurement below must see a settled grid.
			var warmUp = await DropTileAsync(repeater, vm, moved.Product.Id, vm.Products[to].Product.Id);
			if (warmUp is not null) return "warm-up drop: " + warmUp;
			if (vm.Products[to].Product.Id != moved.Product.Id)
				return "the warm-up drop did not land where it was dropped";

			// Measure only the drop's own effects.
			var changes = 0;
			var prepared = 0;
			var photoChanges = 0;
			var nameChanges = 0;
			var hooked = new HashSet<ProductCard>();

			// The rows are immutable: a tile changes its photo or name only when it is given another row.
			void Hook(ProductCard card)
			{
				if (!hooked.Add(card)) return;
				card.RegisterPropertyChangedCallback(ProductCard.PhotoProperty, (_, _) => photoChanges++);
				card.RegisterPropertyChangedCallback(ProductCard.ProductNameProperty, (_, _) => nameChanges++);
			}

			void OnElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
			{
				prepared++;
				foreach (var card in PosReorderHarness.Realized(repeater)) Hook(card);
			}

			void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args) => changes++;

			foreach (var card in PosReorderHarness.Realized(repeater)) Hook(card);

			repeater.ElementPrepared += OnElementPrepared;
			vm.Products.CollectionChanged += OnCollectionChanged;

			try
			{
				var failure = await DropTileAsync(repeater, vm, moved.Product.Id, vm.Products[from].Product.Id);
				if (failure is not null) return "measured drop: " + failure;

				// Give a late tail time to land before reading the grid's facts.
				await Task.Delay(600);
			}
			finally
			{
				vm.Products.CollectionChanged -= OnCollectionChanged;
				repeater.ElementPrepared -= OnElementPrepared;
			}

			var drawn = vm.Products.Count(r => r.Image is not null);
			var disagreements = SlotDisagreements(repeater, vm);
			var dimmed = PosReorderHarness.Realized(repeater).Where(c => c.Opacity != 1).Select(c => c.ProductName).ToList();
			var returned = vm.Products[from].Product.Id == moved.Product.Id;

			// A collection rebuild is never smaller than the count it rebuilds, so a
			// count of two or less is an incremental move.
			var evidence = $"products={vm.Products.Count} (with photo {drawn}); CollectionChanged={changes}; "
				+ $"ElementPrepared={prepared}; Photo changes={photoChanges}; ProductName changes={nameChanges}";

			if (changes > 2)
				return $"dropping one tile among {vm.Products.Count} raised {changes} collection notifications (a rebuild raises {vm.Products.Count + 1}); {evidence}";

			if (disagreements.Count > 0)
				return "after the drop " + string.Join("; ", disagreements) + "; " + evidence;

			if (dimmed.Count > 0)
				return "tile(s) [" + string.Join(", ", dimmed) + "] are still dimmed after the drop; " + evidence;

			if (photoChanges > 0)
				return $"{photoChanges} photo(s) were reassigned by a single drop; {evidence}";

			if (!returned)
				return "the tile did not go back to where it came from; " + evidence;

			return null;
		}
		finally
		{
			navigation.ClearFrame();
			window.Close();
		}
	}

	/// <summary>
	/// Every realized tile that sits somewhere its index's own layout slot does not.
	/// </summary>
	private static List<string> SlotDisagreements(ItemsRepeater repeater, Valdarex.Ui.Core.Views.POS.PosViewModel vm) =>
		FindAllDescendants<ProductCard>(repeater)
			.Select(c => (Card: c, Index: repeater.GetElementIndex(c)))
			.Where(t => t.Index >= 0 && t.Index < vm.Products.Count)
			.Where(t => t.Card.IsLoaded && t.Card.XamlRoot is not null && t.Card.ActualWidth > 0 && t.Card.ActualHeight > 0
				&& !NearPoint(t.Card.TransformToVisual(repeater).TransformPoint(new Windows.Foundation.Point(0, 0)), PosReorderHarness.Slot(t.Card)))
			.Select(t =>
			{
				var actual = t.Card.TransformToVisual(repeater).TransformPoint(new Windows.Foundation.Point(0, 0));
				var claimed = PosReorderHarness.Slot(t.Card);
				return $"[{t.Index}] '{t.Card.ProductName}' rests at ({actual.X:F1},{actual.Y:F1}) where its slot put it at ({claimed.X:F1},{claimed.Y:F1})";
			})
			.ToList();

	/// <summary>
	/// Drops one tile's CardBorder on another's center through the reorder behavior's
	/// press, move and release, then waits for the dropped tile to reach the target's position.
	/// </summary>
	private static async Task<string?> DropTileAsync(ItemsRepeater repeater, Valdarex.Ui.Core.Views.POS.PosViewModel vm, Guid movedId, Guid targetId)
	{
		// Let a prior reshuffle settle first.
		await Task.Delay(400);
		repeater.UpdateLayout();

		var card = FindRealizedCard(repeater, movedId);
		var target = FindRealizedCard(repeater, targetId);
		if (card is null || target is null) return "one of the two tiles is not realized";
		if (FindNamedElement(card, "CardBorder") is not { } border || FindNamedElement(target, "CardBorder") is not { } targetBorder) return "a tile has no CardBorder";

		var targetIndexBefore = vm.Products.ToList().FindIndex(r => r.Product.Id == targetId);

		// The grid's layout has to agree with the tiles' own before the first press.
		var disagreements = SlotDisagreements(repeater, vm);
		if (disagreements != null && disagreements.Count > 0)
			return "before the drop: " + string.Join("; ", disagreements);

		PointerReorderBehavior.BeginPress(repeater, border, CenterOf(border, repeater), 500u);
		if (!PointerReorderBehavior.ContinueMove(repeater, CenterOf(targetBorder, repeater)))
			return "the drag never started";
		PointerReorderBehavior.EndPress(repeater, CenterOf(targetBorder, repeater));

		if (!await WaitLongAsync(() => vm.Products.ToList().FindIndex(r => r.Product.Id == movedId) == targetIndexBefore))
			return "the dropped tile never reached the position it was dropped on";

		return null;
	}

	// --- tap on the card ----------------------------------------------------

	private static async Task AddPosTapChecksAsync(
		Func<string, Func<Task<string?>>, Task> checkAsync,
		IServiceProvider services)
	{
		await checkAsync("pos.tap-card-adds-like-the-plus-button", () => PosTapOnTheCardAsync(services));
		await checkAsync("pos.tap-card-does-nothing-while-arranging", () => PosTapWhileArrangingAsync(services));
	}

	private static async Task<string?> PosTapOnTheCardAsync(IServiceProvider services)
	{
		RestoreSessionIfNeeded(services);

		using var shellScope = services.CreateScope();
		services.GetRequiredService<IDrawerHost>().SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());
		var cart = services.GetRequiredService<ICartService>();
		cart.Clear();
		var navigation = services.GetRequiredService<WinUiNavigationService>();

		var frame = new Frame();
		var window = new Window { Content = frame };

		try
		{
			PosTapMount mount = await MountPosForTapAsync(navigation, frame, window, 1600, 1000);
			if (mount.Failure is not null) return mount.Failure;

			var page = mount.Page!;
			var vm = mount.Vm!;
			var repeater = mount.Repeater!;

			// The first sellable product.
			var row = vm.Products.FirstOrDefault(p => p.CanSell);
			if (row is null) return "no sellable product in this database";
			var card = await WaitForSellableCardAsync(page, row.Product.Name);
			if (card is null) return $"no card realized for \"{row.Product.Name}\"";
			if (card.IsArranging) return "the card starts in Organize mode";

			if (FindNamedElement(card, "CardBorder") is not FrameworkElement body)
				return "the card has no CardBorder";

			var failures = new List<string>();
			var before = cart.Items.Sum(i => i.Quantity);

			// — One tap adds one, through the same command the "+" uses.
			card.TryActivateFromTap(body);

			if (cart.Items.Sum(i => i.Quantity) == before)
				failures.Add("[1] tapping the card body added nothing");
			else if (cart.Items.Sum(i => i.Quantity) != before + 1)
				failures.Add($"[1] tapping the card body added {cart.Items.Sum(i => i.Quantity) - before}, not 1");
			else if ((cart.Items.FirstOrDefault(i => i.Product?.Id == row.Product.Id)?.Quantity ?? 0) != 1)
				failures.Add("[1] the tap added a different product than the card's own");

			// — And pressing "+" adds once, without the card adding again.
			var plus = FindAllDescendants<Button>(card).FirstOrDefault(b => b.Name == "PosPlusButton");
			if (plus is null)
			{
				failures.Add("[2] could not find the \"+\" button");
			}
			else
			{
				// Activation goes through UI Automation's Invoke, which presses
				// the "+" without a pointer at all.
				before = cart.Items.Sum(i => i.Quantity);
				if (FrameworkElementAutomationPeer.CreatePeerForElement(plus) is IInvokeProvider invoke)
					invoke.Invoke();
				else
					failures.Add("[2] the \"+\" has no invoke provider");

				await Task.Delay(100);
				var after = cart.Items.Sum(i => i.Quantity);
				if (after != before + 1)
					failures.Add($"[2] pressing \"+\" added {after - before}, not 1");

				// Re-deliver a tap that landed ON the plus: the card must not add too.
				card.TryActivateFromTap(plus);

				if (cart.Items.Sum(i => i.Quantity) != after)
					failures.Add($"[2] a tap that landed on the \"+\" also added through the card ({cart.Items.Sum(i => i.Quantity) - after} more)");
			}

			// — A product that cannot be sold is not sold by a tap.
			before = cart.Items.Sum(i => i.Quantity);
			card.CanSell = false;
			try
			{
				card.TryActivateFromTap(body);
				if (cart.Items.Sum(i => i.Quantity) != before) failures.Add("[4] a card that cannot be sold added the product");
			}
			finally { card.CanSell = true; }

			// — A drag is no sale: the pointer has to have rested on the tile.
			before = cart.Items.Sum(i => i.Quantity);
			card.NotePress(new Windows.Foundation.Point(10, 10));
			card.NoteMove(new Windows.Foundation.Point(15, 10));
			card.TryActivateFromTap(body);
			if (cart.Items.Sum(i => i.Quantity) != before)
				failures.Add("[6] a drag past the threshold still added the product");

			// A press that barely moves still adds.
			card.NotePress(new Windows.Foundation.Point(10, 10));
			card.NoteMove(new Windows.Foundation.Point(11, 10));
			card.TryActivateFromTap(body);
			if (cart.Items.Sum(i => i.Quantity) != before + 1)
				failures.Add("[6] a press that stayed under the threshold did not add");

			// — A recycled card still answers gestures for its own product.
			var index = vm.Products.ToList().FindIndex(r => r.Product.Id == row.Product.Id);
			if (index >= 0 && vm.Products.Count > 1)
			{
				var movedRow = vm.Products[index];
				vm.Products.RemoveAt(index);
				vm.Products.Insert(index == 0 ? 1 : 0, movedRow);
				await Task.Delay(500);
				repeater.UpdateLayout();

				var moved = FindAllDescendants<ProductCard>(repeater)
					.FirstOrDefault(c => c.DataContext is PosProductRow r && r.Product.Id == row.Product.Id);
				if (moved is null)
				{
					failures.Add("[7] the moved card is not realized after the grid recycled");
				}
				else if (FindNamedElement(moved, "CardBorder") is FrameworkElement movedBody)
				{
					before = cart.Items.Sum(i => i.Quantity);
					var movedBefore = cart.Items.FirstOrDefault(i => i.Product?.Id == row.Product.Id)?.Quantity ?? 0;
					moved.TryActivateFromTap(movedBody);

					if (cart.Items.Sum(i => i.Quantity) != before + 1
						|| (cart.Items.FirstOrDefault(i => i.Product?.Id == row.Product.Id)?.Quantity ?? 0) != movedBefore + 1)
						failures.Add($"[7] after recycling, a tap added {cart.Items.Sum(i => i.Quantity) - before}, not 1");
				}
			}

			return failures.Count == 0 ? null : string.Join("; ", failures);
		}
		finally
		{
			navigation.ClearFrame();
			window.Close();
			cart.Clear();
		}
	}

	/// <summary>
	/// In Organize mode a tile is moved, not sold: a tap on a sellable card adds nothing to the
	/// cart, and the same tap adds the product again once Organize mode is left.
	/// </summary>
	private static async Task<string?> PosTapWhileArrangingAsync(IServiceProvider services)
	{
		RestoreSessionIfNeeded(services);

		using var shellScope = services.CreateScope();
		services.GetRequiredService<IDrawerHost>().SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());
		var cart = services.GetRequiredService<ICartService>();
		cart.Clear();
		var navigation = services.GetRequiredService<WinUiNavigationService>();

		var frame = new Frame();
		var window = new Window { Content = frame };
		PosViewModel? vm = null;

		try
		{
			var mount = await MountPosForTapAsync(navigation, frame, window, 1600, 1000);
			if (mount.Failure is not null) return mount.Failure;
			vm = mount.Vm!;

			if (!vm.CanArrange) return "the session cannot arrange the grid, so a tap while arranging cannot be tried";
			var row = vm.Products.FirstOrDefault(p => p.CanSell);
			if (row is null) return "no sellable product in this database";
			var card = await WaitForSellableCardAsync(mount.Page!, row.TileName);
			if (card is null) return $"no card realized for \"{row.TileName}\"";
			if (FindNamedElement(card, "CardBorder") is not FrameworkElement body) return "the card has no CardBorder";

			vm.ToggleArrangeCommand.Execute(null);
			if (!await WaitUntilAsync(() => vm.IsArranging && card.IsArranging, 2))
				return "ToggleArrangeCommand did not put the realized card in Organize mode";

			var before = cart.Items.Sum(i => i.Quantity);
			card.TryActivateFromTap(body);
			if (cart.Items.Sum(i => i.Quantity) != before)
				return "a tap on the card in Organize mode added the product to the cart";

			vm.ToggleArrangeCommand.Execute(null);
			if (!await WaitUntilAsync(() => !vm.IsArranging && !card.IsArranging, 2))
				return "leaving Organize mode did not reach the realized card";
			card.TryActivateFromTap(body);
			if (cart.Items.Sum(i => i.Quantity) != before + 1)
				return "after leaving Organize mode a tap on the card did not add the product once";

			return null;
		}
		finally
		{
			if (vm is { IsArranging: true }) vm.ToggleArrangeCommand.Execute(null);
			navigation.ClearFrame();
			window.Close();
			cart.Clear();
		}
	}
}
