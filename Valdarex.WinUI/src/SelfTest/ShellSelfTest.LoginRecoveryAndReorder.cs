using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Abstractions;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Infrastructure;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using ZXing;
using ZXing.Common;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
	/// <summary>
	/// The forgotten-credential path end to end: the tile beside a
	/// non-administrator carries a link, the link opens the panel with the
	/// code taken and the one account switched off, and a correct code for a
	/// non-administrator is refused on screen — same message, left where it
	/// was, nothing changed — while the code itself survives the refusal.
	/// </summary>
	private static async Task<string?> LoginRecoveryRefusesNonAdministratorAsync(IServiceProvider services)
	{
		var (rig, failure) = await BuildLoginRigAsync(
			services,
			recoveryCode: "R3CV-ER7C-QDE2-K9MN-PQRS-TUVW",
			administrator: false,
			mustChangePassword: false);

		if (rig is null)
		{
			return failure;
		}

		try
		{
			var page = rig.Page;
			var vm = rig.Vm;

			vm.SelectAccountCommand.Execute(vm.Accounts.Single(a => a.Name == RecoveryProbeName));
			await Task.Delay(150);

			// The tile beside the selected account offers the link.
			var linkProblem = await InvokeAsync(page, "TileForgotButton");
			if (linkProblem is not null)
			{
				return linkProblem;
			}

			if (!await WaitUntilAsync(() => vm.RecoveryStep == LoginRecoveryStep.Code, seconds: 2))
			{
				return "the link did not open the recovery panel";
			}

			// A correct code, or the refusal would fire on the code and the
			// rest of what this check tries to observe would never happen.
			((FormTextBox)FindNamedElement(page, "RecoveryCodeBox")!).Text =
				"R3CV-ER7C-QDE2-K9MN-PQRS-TUVW";
			((FormPasswordBox)FindNamedElement(page, "RecoveryPasswordBox")!).Password = "brand-new";
			((FormPasswordBox)FindNamedElement(page, "RecoveryConfirmBox")!).Password = "brand-new";
			await Task.Delay(150);

			var submitProblem = await InvokeAsync(page, "RecoverySubmitButton");
			if (submitProblem is not null)
			{
				return submitProblem;
			}

			if (!await WaitUntilAsync(() => vm.RecoveryError.Length > 0, seconds: 2))
			{
				return "a non-administrator account produced no message";
			}

			// The explanation is painted, not only set as text nobody reads.
			var expected = vm.RecoveryError;
			if (FindAllDescendants<TextBlock>(page).All(t => t.Text != expected))
			{
				return "the explanation is not painted on the recovery panel";
			}

			if (vm.RecoveryStep != LoginRecoveryStep.Code)
			{
				return "the refusal left the code panel";
			}

			if (rig.Navigation.ShellCalls != 0 || rig.Session.IsAuthenticated)
			{
				return "a non-administrator was signed in with the code";
			}

			using (var check = services.CreateScope())
			{
				var sp = check.ServiceProvider;
				var users = sp.GetRequiredService<IUserRepository>();
				// By id, so nothing else this group put in the organization
				// decides who is checked.
				var stored = await users.GetByIdAsync(rig.Probe.Id);
				if (stored is null || !sp.GetRequiredService<IPasswordHasher>().Verify("secret1", stored.PasswordHash))
				{
					return "the non-administrator's password was replaced";
				}

				// Refusing must not spend the code.
				var isStillThere = await sp.GetRequiredService<PasswordRecoveryService>()
					.HasCodeAsync(rig.Probe.OrganizationId);
				if (!isStillThere)
				{
					return "the refusal spent the recovery code";
				}

				return null;
			}
		}
		finally
		{
			await rig.CleanUpAsync();
		}
	}

	/// <summary>
	/// Signing in with a password somebody else chose: the panel opens on its
	/// own, the shell does not, a too-short new password is refused without
	/// opening it either, and a valid one does — with the account flagged off.
	/// </summary>
	private static async Task<string?> LoginMustChangeAsync(IServiceProvider services)
	{
		var (rig, failure) = await BuildLoginRigAsync(
			services,
			recoveryCode: null,
			administrator: true,
			mustChangePassword: true);

		if (rig is null)
		{
			return failure;
		}

		try
		{
			var page = rig.Page;
			var vm = rig.Vm;

			vm.SelectAccountCommand.Execute(vm.Accounts.Single(a => a.Name == RecoveryProbeName));
			((FormPasswordBox)FindNamedElement(page, "TilePasswordBox")!).Password = "secret1";
			await Task.Delay(100);

			var signInProblem = await InvokeAsync(page, "TileSignInButton");
			if (signInProblem is not null)
			{
				return signInProblem;
			}

			// Not the generic message the same password gets from another
			// account: the flag is what decides it.
			if (!await WaitUntilAsync(
				() => vm.RecoveryStep == LoginRecoveryStep.MustChange
					&& FindNamedElement(page, "MustChangeSubmitButton") is FrameworkElement forcedSubmit
					&& EffectivelyVisible(forcedSubmit, page) && forcedSubmit.ActualWidth > 0 && forcedSubmit.ActualHeight > 0,
				seconds: 2))
			{
				return "signing in with a password somebody else chose did not open the forced change";
			}

			if (rig.Navigation.ShellCalls != 0)
			{
				return "the shell opened before the password was changed";
			}

			// Too short: refused, still here.
			((FormPasswordBox)FindNamedElement(page, "RecoveryPasswordBox")!).Password = "abc";
			((FormPasswordBox)FindNamedElement(page, "RecoveryConfirmBox")!).Password = "abc";
			await Task.Delay(150);

			var shortSubmitProblem = await InvokeAsync(page, "MustChangeSubmitButton");
			if (shortSubmitProblem is not null)
			{
				return shortSubmitProblem;
			}

			if (!await WaitUntilAsync(() => vm.RecoveryError.Length > 0, seconds: 2))
			{
				return "a too-short password produced no message";
			}

			if (rig.Navigation.ShellCalls != 0)
			{
				return "a too-short password opened the shell";
			}

			// A valid one: account flag off, shell opens (this one runs the
			// real warm-up, which is why it is the long wait).
			((FormPasswordBox)FindNamedElement(page, "RecoveryPasswordBox")!).Password = "my-own-one";
			((FormPasswordBox)FindNamedElement(page, "RecoveryConfirmBox")!).Password = "my-own-one";
			await Task.Delay(150);

			var validSubmitProblem = await InvokeAsync(page, "MustChangeSubmitButton");
			if (validSubmitProblem is not null)
			{
				return validSubmitProblem;
			}

			if (!await WaitUntilAsync(
				() => rig.Navigation.ShellCalls == 1,
				seconds: 15))
			{
				return "choosing a valid new password did not open the shell";
			}

			using (var check = services.CreateScope())
			{
				var sp = check.ServiceProvider;
				var stored = await sp.GetRequiredService<IUserRepository>().GetByIdAsync(rig.Probe.Id);
				if (stored is null || stored.MustChangePassword)
				{
					return "the user is still flagged to change the password";
				}

				if (!sp.GetRequiredService<IPasswordHasher>().Verify("my-own-one", stored.PasswordHash))
				{
					return "the new password was not stored";
				}

				return null;
			}
		}
		finally
		{
			await rig.CleanUpAsync();
		}
	}

	private static async Task AddReorderChecksAsync(
		Func<string, Func<Task<string?>>, Task> checkAsync,
		IServiceProvider services)
	{
		await checkAsync(
			"reorder.products-drag-resolves-target-by-hit-test-and-reorders-once-on-release",
			() => ProductsDragResolvesAndReordersOnceAsync(services));
		await checkAsync(
			"reorder.products-a-cancelled-drag-leaves-everything-as-it-was",
			() => ProductsCancelledDragLeavesNoTraceAsync(services));
		await checkAsync(
			"reorder.pos-tile-is-a-handle-but-its-pin-and-overflow-are-not",
			() => PosTileHandleExcludesPinAndOverflowAsync(services));
		await checkAsync(
			"reorder.auto-scroll-throttle-blocks-a-call-before-the-interval-elapses",
			() => Task.FromResult<string?>(AutoScrollThrottleBlocksATooSoonCall()));
	}

	private static async Task<string?> ProductsDragResolvesAndReordersOnceAsync(IServiceProvider services)
	{
		RestoreSessionIfNeeded(services);
		using var shellScope = services.CreateScope();
		var (window, page, shell, navigation, failure) = await MountRealProductsPageAsync(services, shellScope);
		try
		{
			if (failure is not null)
			{
				return failure;
			}

			var vm = page.ViewModel;
			if (vm.Products.Count < 2)
			{
				return $"only {vm.Products.Count} product(s) loaded — this check needs two rows to drag one onto the other";
			}

			var rows = FindNamedElement(page, "Rows") as ItemsRepeater;
			if (rows is null)
			{
				return "no descendant named \"Rows\" was found — DataTableShell's own ItemsRepeater is not where this check expects it";
			}

			// Recycling-safe resolution: wait for a REAL realized row before
			// touching any pointer math, so this never swallows a deferred
			// render into a blind screen-position fallback.
			if (!await WaitUntilAsync(() => DirectChildren<Border>(rows).Count >= 2, seconds: 2))
			{
				return $"ItemsRepeater only ever realized {DirectChildren<Border>(rows).Count} row(s) — cannot resolve a second row to drop onto";
			}

			var realizedRows = DirectChildren<Border>(rows);
			var firstRow = realizedRows[0];
			var secondRow = realizedRows[1];
			var dragHandle = FindDescendantMatching(
				firstRow,
				PointerReorderBehavior.GetIsDragHandle);
			if (dragHandle is null)
			{
				return "the first realized row has no descendant marked PointerReorderBehavior.IsDragHandle";
			}

			if (!PointerReorderBehavior.GetIsEnabled(rows))
			{
				return "PointerReorderBehavior.IsEnabled is false on the mounted Rows — ViewModel.CanReorder did not reach the behavior (IsReorderEnabled binding), so no drag could ever start";
			}

			if (PointerReorderBehavior.GetReorderCommand(rows) is null)
			{
				return "PointerReorderBehavior.ReorderCommand is null on the mounted Rows — DataTableShell.ReorderCommand did not reach the behavior (a real gap this exact check caught during this pass: ProductsPage.xaml bound IsReorderEnabled but not ReorderCommand)";
			}

			// Swap the real command for a recording one, so a real release
			// cannot reorder this shared organization's catalog.
			var recorded = new List<RowMoveRequest>();
			PointerReorderBehavior.SetReorderCommand(
				rows,
				new RelayCommand<RowMoveRequest>(request =>
				{
					if (request is not null)
					{
						recorded.Add(request);
					}
				}));

			var rowsBefore = vm.Products.ToList();

			// Drag the first row's own drag handle onto the second row.
			var pressPoint = CenterOf(dragHandle, rows);
			var targetPoint = CenterOf(secondRow, rows);

			PointerReorderBehavior.BeginPress(rows, dragHandle, pressPoint, pointerId: 101);
			var dragged = PointerReorderBehavior.CurrentDraggedItem(rows);
			if (dragged is null)
			{
				return "BeginPress on the row's own drag handle did not register a dragged item";
			}

			if (!ReferenceEquals(dragged, rowsBefore[0]))
			{
				return "the item BeginPress resolved is not the first row's own item — point 4's recycling-safe resolution disagrees with what is actually on screen";
			}

			if (!PointerReorderBehavior.ContinueMove(rows, targetPoint))
			{
				return "ContinueMove past the drag threshold did not switch the behavior into dragging";
			}

			if (!PointerReorderBehavior.IsDragging(rows))
			{
				return "PointerReorderBehavior.IsDragging reports false right after a successful ContinueMove";
			}

			if (Math.Abs(firstRow.Opacity - 0.4) > 0.001)
			{
				return $"the dragged row's own Opacity is {firstRow.Opacity}, expected ~0.4 (point 7 — dim it in place)";
			}

			var currentTarget = PointerReorderBehavior.ResolveItemAt(rows, targetPoint);
			if (!ReferenceEquals(currentTarget, rowsBefore[1]))
			{
				return "ResolveItemAt over the second row's own screen position did not resolve to the second row's own item — point 3's hit test disagrees with the real layout";
			}

			if (PointerReorderBehavior.CurrentGhost(rows) is not Rectangle ghost)
			{
				return "no ghost was drawn once the pointer moved over a valid target";
			}

			if (ghost.IsHitTestVisible)
			{
				return "the ghost is hit-test visible — point 6 (it must never steal the pointer from the tile it adorns)";
			}

			if (ghost.RadiusX != 6 || ghost.RadiusY != 6)
			{
				return $"the ghost's corner radius is {ghost.RadiusX}x{ghost.RadiusY}, expected 6x6 (ReorderGhostShape.Rows)";
			}

			// Point 5: the ghost sits at the second row's own position and
			// size, measured in the ghost layer's own coordinates.
			var ghostLeft = Canvas.GetLeft(ghost);
			var ghostTop = Canvas.GetTop(ghost);
			var expectedOrigin = secondRow.TransformToVisual(PointerReorderBehavior.GetGhostLayer(rows))
				.TransformPoint(new Windows.Foundation.Point(0, 0));
			if (Math.Abs(ghostLeft - expectedOrigin.X) > 1 || Math.Abs(ghostTop - expectedOrigin.Y) > 1)
			{
				return $"the ghost sits at ({ghostLeft:0.#},{ghostTop:0.#}) but the second row sits at " +
					$"({expectedOrigin.X:0.#},{expectedOrigin.Y:0.#}) — point 5 (drawn over the target, not near it)";
			}

			if (Math.Abs(ghost.Width - secondRow.ActualWidth) > 1 ||
				Math.Abs(ghost.Height - secondRow.ActualHeight) > 1)
			{
				return $"the ghost measures {ghost.Width:0.#}x{ghost.Height:0.#} but the second row measures " +
					$"{secondRow.ActualWidth:0.#}x{secondRow.ActualHeight:0.#} — point 5 again";
			}

			// Point 10: the real collection must not have moved yet — the
			// move happens once, on release.
			if (!vm.Products.SequenceEqual(rowsBefore))
			{
				return "the Products collection changed while the pointer was merely hovering a target — point 10 (the real move must happen only on release, never during the drag)";
			}

			// Release: the recording command must see exactly one move, the
			// exact pair, and the drag must come down cleanly.
			PointerReorderBehavior.EndPress(rows, targetPoint);

			if (recorded.Count != 1)
			{
				return $"the reorder command ran {recorded.Count} time(s) on release, expected exactly 1";
			}

			if (!ReferenceEquals(recorded[0].Moved, rowsBefore[0]) || !ReferenceEquals(recorded[0].Target, rowsBefore[1]))
			{
				return "the reorder command ran once, but not with (first row, second row) — the wrong pair moved";
			}

			if (PointerReorderBehavior.IsDragging(rows))
			{
				return "still reports dragging after EndPress";
			}

			if (PointerReorderBehavior.CurrentGhost(rows) is not null)
			{
				return "the ghost is still on screen after EndPress";
			}

			if (firstRow.Opacity != 1)
			{
				return $"the dragged row's Opacity is {firstRow.Opacity} after release, expected 1 (restored)";
			}

			if (!vm.Products.SequenceEqual(rowsBefore))
			{
				return "the real Products collection changed even though the real command was swapped for a recording one — something besides the bound command is touching the source list";
			}

			return null;
		}
		finally
		{
			navigation.ClearFrame();
			window.Close();
		}
	}

	private static async Task<string?> ProductsCancelledDragLeavesNoTraceAsync(IServiceProvider services)
	{
		RestoreSessionIfNeeded(services);
		using var shellScope = services.CreateScope();
		var (window, page, shell, navigation, failure) = await MountRealProductsPageAsync(services, shellScope);
		try
		{
			if (failure is not null)
			{
				return failure;
			}

			var vm = page.ViewModel;
			if (FindNamedElement(page, "Rows") is not ItemsRepeater rows)
			{
				return "no descendant named \"Rows\" was found";
			}

			if (!await WaitUntilAsync(() => DirectChildren<Border>(rows).Count >= 1, seconds: 2))
			{
				return "ItemsRepeater never realized a single row";
			}

			var firstRow = DirectChildren<Border>(rows)[0];
			var dragHandle = FindDescendantMatching(
				firstRow,
				PointerReorderBehavior.GetIsDragHandle);
			if (dragHandle is null)
			{
				return "the first realized row has no drag handle";
			}

			var recorded = new List<RowMoveRequest>();
			PointerReorderBehavior.SetReorderCommand(
				rows,
				new RelayCommand<RowMoveRequest>(request =>
				{
					if (request is not null)
					{
						recorded.Add(request);
					}
				}));

			var rowsBefore = vm.Products.ToList();

			var pressPoint = CenterOf(dragHandle, rows);
			// Drag far enough to clear the threshold AND switch into a real
			// drag, then cancel — the case point 7 exists for: the row must
			// come back to full strength even though nothing committed.
			var farPoint = new Windows.Foundation.Point(pressPoint.X + 200, pressPoint.Y + 200);

			PointerReorderBehavior.BeginPress(rows, dragHandle, pressPoint, pointerId: 202);
			PointerReorderBehavior.ContinueMove(rows, farPoint);
			if (!PointerReorderBehavior.IsDragging(rows))
			{
				return "the drag never actually started, so cancelling it proves nothing";
			}

			PointerReorderBehavior.CancelPress(rows);

			if (PointerReorderBehavior.IsDragging(rows))
			{
				return "still dragging after CancelPress";
			}

			if (PointerReorderBehavior.CurrentGhost(rows) is not null)
			{
				return "the ghost is still on screen after CancelPress";
			}

			if (firstRow.Opacity != 1)
			{
				return $"the row's Opacity is {firstRow.Opacity} after cancelling, expected 1";
			}

			if (recorded.Count != 0)
			{
				return $"the reorder command ran {recorded.Count} time(s) — a cancelled drag must never reorder anything";
			}

			if (!vm.Products.SequenceEqual(rowsBefore))
			{
				return "the Products collection changed even though the drag was cancelled";
			}

			return null;
		}
		finally
		{
			navigation.ClearFrame();
			window.Close();
		}
	}
}
