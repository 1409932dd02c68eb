/*
 * Registers form and Usuarios checks through the caller's checkAsync delegate, where each check
 * resolves to null on success or to a message naming what went wrong. The form checks open a
 * dialog through IDialogService onto a fresh ShellViewModel's drawer stack and read
 * HasUnsavedChanges before and after one field is set. The Usuarios checks mount the real settings
 * page, open its Usuarios tab and drive its buttons and drawers, recording any dispatcher-level
 * exception through Application.UnhandledException. Every user and role created against the copy
 * is deleted in a finally block. Drawers and the settings page are also closed there, so each
 * check starts from an empty drawer stack.
 */
using Valdarex.Auth.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
	// --------------------------- unsaved changes ----------------------------
	/// <summary>
	/// Every form answers the unsaved-changes protocol: a freshly opened form
	/// reads as clean, and a value typed in must read as unsaved, otherwise
	/// closing the drawer silently drops it.
	/// </summary>
	private static async Task AddUnsavedChangesChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
	{
		// Each check pairs an opener with an edit that sets one field. The cast inside the edit
		// must match the view model the opener puts on the drawer stack, otherwise the edit throws
		// inside UnsavedFormAsync.
		await checkAsync("unsaved.simple-name", () => UnsavedFormAsync(services,
			d => d.ShowSimpleNameDialogAsync("T", "Nombre"),
			vm => ((SimpleNameDialogViewModel)vm).Name = "typed"));
		await checkAsync("unsaved.customer", () => UnsavedFormAsync(services,
			d => d.ShowCustomerDialogAsync(null),
			vm => ((CustomerDialogViewModel)vm).Phone = "555"));
		await checkAsync("unsaved.currency", () => UnsavedFormAsync(services,
			d => d.ShowCurrencyDialogAsync(Guid.NewGuid(), null),
			vm => ((CurrencyDialogViewModel)vm).Code = "EUR"));
		// The user dialog is opened with an empty role list and a callback that always completes
		// with true.
		await checkAsync("unsaved.user", () => UnsavedFormAsync(services,
			d => d.ShowUserDialogAsync(Guid.NewGuid(), null, new List<Role>(), _ => Task.FromResult(true)),
			vm => ((UserDialogViewModel)vm).Name = "Someone"));
	}

	/// <summary>
	/// Returns null when the top drawer reads clean on open and unsaved after the edit, otherwise a
	/// message for the first step that did not hold.
	/// </summary>
	private static async Task<string?> UnsavedFormAsync(IServiceProvider services,
		Func<IDialogService, Task> open, Action<IDialogViewModel> edit)
	{
		RestoreSessionIfNeeded(services);
		// A new scope yields a separate ShellViewModel. Binding it to the drawer host before the
		// dialog opens makes the drawer land on this shell's DrawerStack, which every wait below
		// reads.
		using var scope = services.CreateScope();
		var shell = scope.ServiceProvider.GetRequiredService<ShellViewModel>();
		services.GetRequiredService<IDrawerHost>().SetShell(shell);
		var dialogs = services.GetRequiredService<IDialogService>();
		try
		{
			// The open task is kept rather than awaited. The wait accepts either a drawer
			// appearing or the task finishing, so a dialog task that stays pending while its
			// drawer is open does not block the check.
			var task = open(dialogs);
			if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || task.IsCompleted, seconds: 2))
			{
				return "the form neither opened a drawer nor completed";
			}
			// Checked before the drawer count, so an opener that throws is reported with its base
			// exception's message instead of as "no drawer".
			if (task.IsFaulted)
			{
				return "opening the form threw " + task.Exception!.GetBaseException().Message;
			}
			if (shell.DrawerStack.Count == 0)
			{
				return "no drawer was opened";
			}
			// [^1] picks the last entry of the stack, the drawer opened most recently.
			var dialog = shell.DrawerStack[^1].ViewModel;
			if (dialog.HasUnsavedChanges)
			{
				return "a freshly opened form reads as having unsaved changes";
			}
			edit(dialog);
			return dialog.HasUnsavedChanges ? null : "a form with a value typed in reads as clean";
		}
		finally
		{
			// Runs on every path, including an edit that throws, so no drawer is left open for the
			// next check.
			await CloseAllDrawersAsync(shell);
		}
	}

	// ------------------------------ usuarios --------------------------------
	/// <summary>
	/// The Usuarios tab runs against the copy: users are never wiped, so every
	/// check here works on the data that is actually there.
	/// </summary>
	private static async Task AddUsersChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
	{
		await checkAsync("users.tab-is-enabled-and-paints-real-rows",
			() => UsersTabPaintsRealRowsAsync(services));
		await checkAsync("users.table-name-and-email-do-not-overlap",
			() => UsersTableNameAndEmailDoNotOverlapAsync(services));
		await checkAsync("users.new-user-drawer-rejects-a-repeated-email-then-saves",
			() => UsersNewUserAsync(services));
		await checkAsync("users.manage-roles-drawer-locks-system-roles-and-persists-permissions",
			() => UsersManageRolesAsync(services));
	}

	/// <summary>
	/// Mounts the real settings page, opens the Usuarios tab and waits for the
	/// ViewModel to have loaded its users.
	/// </summary>
	private static async Task<(Window? Window, SettingsPage Page, WinUiNavigationService Navigation, string? Error)> MountRealUsersTabAsync(IServiceProvider services)
	{
		var mounted = await MountRealSettingsPageAsync(services);
		// The window, page and navigation are passed back even on failure, so the caller's finally
		// can still close the settings page.
		if (mounted.Error is not null) return (mounted.Window, mounted.Page, mounted.Navigation, mounted.Error);
		// The tab must exist and be enabled before it is clicked. ClickTab itself returns a
		// message or null.
		if (FindNamedElement(mounted.Page, "UsersTab") is not SettingsTabButton tab || !tab.IsEnabled)
		{
			return (mounted.Window, mounted.Page, mounted.Navigation, "the Usuarios tab is missing or still disabled");
		}
		var opened = ClickTab(mounted.Page, "UsersTab");
		if (opened is not null) return (mounted.Window, mounted.Page, mounted.Navigation, opened);
		var vm = mounted.Page.ViewModel.UsersViewModel;
		// Users load asynchronously after the tab opens, so the count is polled for up to two
		// seconds.
		if (!await WaitUntilAsync(() => vm.Users.Count > 0, seconds: 2))
		{
			return (mounted.Window, mounted.Page, mounted.Navigation, "the Usuarios tab never loaded a user (the copy has at least its admin)");
		}
		return (mounted.Window, mounted.Page, mounted.Navigation, null);
	}

	/// <summary>
	/// The Usuarios tab must host a UsersContent bound to the settings
	/// ViewModel and paint real rows with wired buttons and avatars.
	/// </summary>
	private static async Task<string?> UsersTabPaintsRealRowsAsync(IServiceProvider services)
	{
		// The error is checked inside the try, so CloseSettingsPage runs even when mounting failed
		// partway.
		var (window, page, navigation, error) = await MountRealUsersTabAsync(services);
		try
		{
			if (error is not null) return error;
			// With Usuarios open, exactly one settings section, UsersSection, may be visible.
			var expected = new[] { "UsersSection" };
			if (!VisibleSettingsSections(page).SequenceEqual(expected))
			{
				return "with Usuarios open the visible sections are [" + string.Join(", ", VisibleSettingsSections(page)) + "]";
			}
			var host = FindNamedElement(page, "UsersContentHost");
			if (host is not UsersContent content)
			{
				return "the Usuarios tab hosts no UsersContent";
			}
			if (!ReferenceEquals(content.ViewModel, page.ViewModel.UsersViewModel))
			{
				return "the hosted UsersContent is not bound to SettingsViewModel.UsersViewModel";
			}
			// Rows are realized after the ViewModel fills, so the check waits until at least one
			// RowActionButtons exists in the hosted content.
			if (!await WaitUntilAsync(() => FindAllDescendants<RowActionButtons>(content).Any(),
				seconds: 2))
			{
				return "the ViewModel has users but the tab painted no row (no RowActionButtons was realized)";
			}
			var vm = content.ViewModel;
			var buttons = FindAllDescendants<RowActionButtons>(content).First();
			// Only the first realized row is inspected. Its edit command is waited on, and the
			// delete command is checked once, right after the edit command is seen wired.
			if (!await WaitUntilAsync(() => ReferenceEquals(buttons.EditCommand, vm.EditUserCommand), 2))
			{
				return "a row's edit button is not wired to EditUserCommand";
			}
			if (!ReferenceEquals(buttons.DeleteCommand, vm.DeleteUserCommand))
			{
				return "a row's delete button is not wired to DeleteUserCommand";
			}
			if (!FindAllDescendants<AvatarCircle>(content).Any())
			{
				return "no row painted its avatar";
			}
			return null;
		}
		finally
		{
			CloseSettingsPage(window, navigation);
		}
	}

	/// <summary>
	/// Finds a named button and invokes it through its automation peer, as a
	/// click would.
	/// </summary>
	private static async Task<string?> InvokeButtonAsync(FrameworkElement root, string name)
	{
		// The wait's result is ignored. The lookup that follows decides, so a button still missing
		// after two seconds yields "no button named".
		await WaitUntilAsync(() => FindNamedElement(root, name) is Button, 2);
		if (FindNamedElement(root, name) is not Button button)
		{
			return "no button named " + name;
		}
		if (!button.IsEnabled)
		{
			return name + " is disabled";
		}
		// Invoking through the automation peer's IInvokeProvider goes through the button's own
		// click handling rather than calling a command directly.
		var peer = FrameworkElementAutomationPeer.CreatePeerForElement(button);
		if (peer.GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke) is not Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider invoke)
		{
			return name + " exposes no Invoke pattern";
		}
		invoke.Invoke();
		return null;
	}

	/// <summary>
	/// The user drawer must reject a repeated e-mail inline, then save a new
	/// user with its checked role and a hashed password.
	/// </summary>
	private static async Task<string?> UsersNewUserAsync(IServiceProvider services)
	{
		using var shellScope = services.CreateScope();
		var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
		// Same shell binding as UnsavedFormAsync, so the drawer opened by AddUserButton lands on
		// this shell.
		services.GetRequiredService<IDrawerHost>().SetShell(shell);
		var loc = services.GetRequiredService<ILocalizationService>();
		// A validation that faults inside a command is reported through the
		// dispatcher instead of propagating, so an unhandled exception while
		// this runs is a failure even if every task still completes.
		string? escaped = null;
		// The local handler keeps the last unhandled message in escaped. It is subscribed before
		// mounting and removed in the finally block, so it does not outlive this check.
		void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e) => escaped = e.Message;
		Application.Current.UnhandledException += OnUnhandledException;
		var (window, page, navigation, error) = await MountRealUsersTabAsync(services);
		using var repoScope = services.CreateScope();
		var userRepo = repoScope.ServiceProvider.GetRequiredService<Valdarex.Auth.Abstractions.IUserRepository>();
		var orgId = services.GetRequiredService<ISessionService>().OrganizationId;
		// Stays Guid.Empty until a created user is known. The finally block deletes only a
		// non-empty id.
		var createdId = Guid.Empty;
		try
		{
			if (error is not null) return error;
			var users = page.ViewModel.UsersViewModel;
			// The first listed user's e-mail serves as the repeated address. The count is kept to
			// expect exactly one more row later.
			var existingEmail = users.Users[0].Email;
			var before = users.Users.Count;

			var invoked = await InvokeButtonAsync(page, "AddUserButton");
			if (invoked is not null) return invoked;
			if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || escaped is not null, seconds: 2))
			{
				return "Nuevo usuario neither opened a drawer nor faulted";
			}
			if (escaped is not null)
			{
				return "Nuevo usuario threw " + escaped;
			}
			var entry = shell.DrawerStack.First(d => d.ViewModel is UserDialogViewModel);
			if (entry.View is not UserDialogView)
			{
				return "the user drawer's view is not a UserDialogView";
			}
			var dialog = (UserDialogViewModel)entry.ViewModel;
			if (dialog.Roles.Count == 0)
			{
				return "the user dialog offers no role to pick";
			}
			// The first eight hex digits of a "N"-formatted Guid make the name and e-mail differ
			// between runs.
			var unique = Guid.NewGuid().ToString("N")[..8];
			dialog.Name = "Guard " + unique;
			dialog.Password = "secret1";
			// Exactly one role is checked, which is why the saved user is later required to have
			// one UserRoles entry.
			dialog.Roles[0].IsChecked = true;

			// A repeated e-mail must be rejected inline with the duplicate-
			// email message and keep the drawer open.
			dialog.Email = existingEmail;
			// The command is awaited directly, so HasError and ErrorMessage hold the validation
			// result when it returns. The message is compared with the localized
			// Str_Users_EmailDuplicate text.
			await dialog.ConfirmCommand.ExecuteAsync(null);
			if (!dialog.HasError || dialog.ErrorMessage != loc.Get("Str_Users_EmailDuplicate"))
			{
				return $"a repeated email was not rejected with the duplicate-email error (HasError={dialog.HasError}, message=\"{dialog.ErrorMessage}\")";
			}
			if (!shell.DrawerStack.Any(d => ReferenceEquals(d.ViewModel, dialog)))
			{
				return "the drawer closed even though the email was repeated";
			}
			// HasError is raised before the view can realise the banner, so
			// the drawer's view is hosted in a window and its banner waited on.
			var viewWindow = new Window { Content = new Grid { Children = { (UIElement)entry.View } } };
			// The temporary window is moved to (-8000, -8000) and activated, so the view is laid
			// out and its banner realized away from the visible desktop.
			viewWindow.AppWindow.Move(new PointInt32(-8000, -8000));
			viewWindow.Activate();
			try
			{
				if (!await WaitUntilAsync(() =>
				{
					var banner = FindNamedElement((FrameworkElement)entry.View, "ErrorBanner") as FormErrorBanner;
					return banner is not null && banner.ErrorMessage == dialog.ErrorMessage;
				}, seconds: 2))
				{
					return "the duplicate-email error is on the ViewModel but the drawer's banner never carried it";
				}
			}
			finally
			{
				((Grid)viewWindow.Content).Children.Clear();
				viewWindow.Close();
			}

			// A fresh address from the same unique suffix under example.test replaces the repeated
			// one before confirming again.
			dialog.Email = "guard-" + unique + "@example.test";
			await dialog.ConfirmCommand.ExecuteAsync(null);
			// Success needs both the count to grow by exactly one and a row carrying the new
			// e-mail.
			if (!await WaitUntilAsync(() => users.Users.Count == before + 1
				&& users.Users.Any(u => u.Email == dialog.Email), seconds: 2))
			{
				// Even on timeout, the repository is asked by e-mail, so a user that was saved but
				// never listed is still deleted in the finally block.
				createdId = (await userRepo.GetByEmailAsync(orgId, dialog.Email))?.Id ?? Guid.Empty;
				return "after confirming a new user it never appeared in the list";
			}
			// The id is captured before the remaining assertions, so later failures still clean up
			// the user.
			createdId = users.Users.First(u => u.Email == dialog.Email).Id;
			var user = users.Users.First(u => u.Id == createdId);
			if (user.UserRoles.Count != 1)
			{
				return $"the new user has {user.UserRoles.Count} roles, expected the one that was checked";
			}
			// The stored hash must be non-empty and must differ from the plaintext "secret1".
			if (string.IsNullOrEmpty(user.PasswordHash) || user.PasswordHash == "secret1")
			{
				return "the new user's password was not hashed";
			}
			return null;
		}
		finally
		{
			Application.Current.UnhandledException -= OnUnhandledException;
			if (createdId != Guid.Empty)
			{
				// Deletion happens after the handler is removed and before drawers and the page
				// close.
				await userRepo.DeleteAsync(createdId);
			}
			await CloseAllDrawersAsync(shell);
			CloseSettingsPage(window, navigation);
		}
	}

	/// <summary>
	/// The roles drawer never changes a system role, lists the Administrator
	/// role translated, and adds a role that keeps the permissions checked on it.
	/// </summary>
	private static async Task<string?> UsersManageRolesAsync(IServiceProvider services)
	{
		using var shellScope = services.CreateScope();
		var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
		// Binds this check's shell so the roles drawer opens on its DrawerStack.
		services.GetRequiredService<IDrawerHost>().SetShell(shell);
		// A validation that faults inside a command is reported through the
		// dispatcher instead of propagating, so an unhandled exception while
		// this runs is a failure even if every task still completes.
		string? escaped = null;
		void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e) => escaped = e.Message;
		Application.Current.UnhandledException += OnUnhandledException;
		var (window, page, navigation, error) = await MountRealUsersTabAsync(services);
		using var repoScope = services.CreateScope();
		var roleRepo = repoScope.ServiceProvider.GetRequiredService<Valdarex.Auth.Abstractions.IRoleRepository>();
		var orgId = services.GetRequiredService<ISessionService>().OrganizationId;
		var createdRoleId = Guid.Empty;
		try
		{
			if (error is not null) return error;
			var invoked = await InvokeButtonAsync(page, "ManageRolesButton");
			if (invoked is not null) return invoked;
			if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || escaped is not null, seconds: 2))
			{
				return "Gestionar roles neither opened a drawer nor faulted";
			}
			if (escaped is not null)
			{
				return "Gestionar roles threw " + escaped;
			}
			var entry = shell.DrawerStack.First(d => d.ViewModel is RolesDialogViewModel);
			if (entry.View is not RolesDialogView view)
			{
				return "the roles drawer's view is not a RolesDialogView";
			}
			var dialog = (RolesDialogViewModel)entry.ViewModel;
			// The first role marked IsSystem is used. The copy is expected to contain one.
			var system = dialog.Roles.FirstOrDefault(r => r.IsSystem);
			if (system is null)
			{
				return "the copy has no system role";
			}
			dialog.SelectedRole = system;
			if (dialog.CanEditSelected)
			{
				return "a system role is editable";
			}
			// The notice follows SelectedRole through the view, so its visibility is polled rather
			// than read once.
			if (!await WaitUntilAsync(() =>
			{
				var notice = FindNamedElement(view, "SystemRoleNotice");
				return notice is not null && notice.Visibility == Visibility.Visible;
			}, seconds: 2))
			{
				return "selecting a system role did not show its read-only notice";
			}
			// The checklist's ScrollViewer must stay enabled even for a read-only role.
			var scroll = FindNamedElement(view, "PermissionsScroll") as ScrollViewer;
			if (scroll is null || !scroll.IsEnabled)
			{
				return "the permission checklist's scroll viewer is disabled, so a system role's list cannot scroll";
			}
			var systemCount = system.PermissionCount;
			// Saving is attempted while the system role is selected. Its PermissionCount must be
			// the same afterwards.
			await dialog.SavePermissionsCommand.ExecuteAsync(null);
			if (system.PermissionCount != systemCount)
			{
				return "saving permissions changed a system role";
			}
			// The copy's roles are stored under their English name; unless the
			// UI is in English the Administrator one must reach the drawer
			// translated.
			var admin = dialog.Roles.FirstOrDefault(r => r.Role.Name == "Administrator");
			if (admin is null)
			{
				return "the copy has no Administrator role";
			}
			// Only when the current language is not "en" must the displayed Name differ from the
			// stored Role.Name.
			if (services.GetRequiredService<ILocalizationService>().CurrentLanguage != "en" && admin.Name == admin.Role.Name)
			{
				return "the Administrator role is listed under its English stored name";
			}

			dialog.SelectedRole = admin;
			// A non-null result is a failure message and is returned as is.
			var reached = await RolesDrawerReachesTheLastPermissionAsync(dialog);
			if (reached is not null)
			{
				return reached;
			}

			var roleName = "Guard " + Guid.NewGuid().ToString("N")[..8];
			dialog.NewRoleName = roleName;
			// Adding is expected to select the new role. Its id is recorded only after name,
			// IsSystem and selection are confirmed.
			await dialog.AddRoleCommand.ExecuteAsync(null);
			var role = dialog.SelectedRole;
			if (role is null || role.IsSystem || role.Name != roleName)
			{
				return "creating a role did not select it";
			}
			createdRoleId = role.Id;
			if (!dialog.CanEditSelected)
			{
				return "a custom role is not editable";
			}
			if (dialog.PermissionRows.Count == 0)
			{
				return "the roles drawer lists no permission";
			}
			// Ticking only the first permission row lets the reload below expect exactly one
			// RolePermission with that row's permission id.
			dialog.PermissionRows[0].IsChecked = true;
			await dialog.SavePermissionsCommand.ExecuteAsync(null);
			// The role is read back through the repository, so the check covers what was
			// persisted, not only the dialog's state.
			var saved = (await roleRepo.GetAllAsync(orgId)).FirstOrDefault(r => r.Id == createdRoleId);
			if (saved is null)
			{
				return "the new role is not in the database";
			}
			if (saved.RolePermissions.Count != 1 || saved.RolePermissions.First().PermissionId != dialog.PermissionRows[0].Permission.Id)
			{
				return $"the role was saved with {saved.RolePermissions.Count} permissions instead of the one ticked";
			}
			return null;
		}
		finally
		{
			Application.Current.UnhandledException -= OnUnhandledException;
			// Drawers close before the created role is deleted, then the settings page closes
			// last.
			await CloseAllDrawersAsync(shell);
			if (createdRoleId != Guid.Empty)
			{
				await roleRepo.DeleteAsync(createdRoleId);
			}
			CloseSettingsPage(window, navigation);
		}
	}
}
