/*
 * Builds the login test rig by seeding a probe user into the organization of the first user found
 * in the isolated database, optionally with a user-managing system role, a forced password change
 * and a hashed recovery code. It then wires a LoginViewModel to a fresh session, navigation
 * double, token store and device config, the last two backed by files in a new temp folder.
 * Finally it hosts a LoginPage in its own window. The caller gets either a LoginRig or a failure
 * message, never both.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// The login/profile-selection surface's unit rig: a <see cref="LoginViewModel"/> wired to throwaway
/// session/navigation doubles, and a <see cref="LoginPage"/> hosted in its own window Frame.
/// </summary>
public static partial class ShellSelfTest
{
	/// <summary>
	/// Adds a probe user to the isolated database and builds the login page on its own top-level window,
	/// waiting until the probe user's tile shows on it.
	/// </summary>
	/// <param name="administrator">Give the probe the organization's system role that manages users.</param>
	/// <param name="mustChangePassword">Start the probe with a required password change.</param>
	/// <param name="recoveryCode">When given, seeds the organization's recovery-code setting to this value.</param>
	private static async Task<(LoginRig? Rig, string? Failure)> BuildLoginRigAsync(IServiceProvider services,
		bool administrator, bool mustChangePassword, string? recoveryCode)
	{
		// A fresh Guid per call gives each run its own folder, so the device.json and session.json
		// files of separate runs never collide.
		var temp = Path.Combine(Path.GetTempPath(), "valdarex-selftest-recovery-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(temp);
		var scope = services.CreateScope();
		var scopeServices = scope.ServiceProvider;
		var db = scopeServices.GetRequiredService<Valdarex.Ui.Core.Infrastructure.Data.ValdarexDbContext>();
		var hasher = scopeServices.GetRequiredService<IPasswordHasher>();
		var settings = scopeServices.GetRequiredService<ISettingsRepository>();
		var localization = scopeServices.GetRequiredService<ILocalizationService>();
		// IgnoreQueryFilters makes every user row count, whatever filters the context applies.
		// With no users, FirstOrDefaultAsync yields Guid.Empty, which the next check treats as "no
		// organization".
		var org = await db.Users.IgnoreQueryFilters().Select(u => u.OrganizationId).FirstOrDefaultAsync();
		if (org == Guid.Empty)
		{
			scope.Dispose();
			return (null, "the isolated database has no user, so there is no organization");
		}

		// This is only looked up when administrator is true. It must be a system role in the same
		// organization whose permissions include the users.manage key. If none matches, it stays
		// null and the probe is silently created without a role.
		var administratorRole = administrator ? await db.Roles.IgnoreQueryFilters()
			.FirstOrDefaultAsync(r => r.OrganizationId == org && r.IsSystem
				&& r.RolePermissions.Any(rp => rp.Permission.Key == "users.manage")) : null;

		var probe = new User
		{
			OrganizationId = org,
			Name = RecoveryProbeName,
			Email = RecoveryProbeEmail,
			PasswordHash = hasher.Hash("secret1"),
			MustChangePassword = mustChangePassword
		};
		db.Users.Add(probe);
		// The probe is saved before the UserRole row below is added, so that row refers to a user
		// already stored.
		await db.SaveChangesAsync();

		if (administratorRole is not null)
		{
			db.UserRoles.Add(new UserRole { UserId = probe.Id, RoleId = administratorRole.Id });
			await db.SaveChangesAsync();
		}

		// The organization's recovery code as stored before the rig seeds its own.
		var originalCodePayload = (await settings.GetAsync(org, "auth", "recovery_code"))?.Payload;
		// The code is normalized and then hashed with the same hasher as the password, so the
		// stored payload is a hash rather than the raw code.
		if (recoveryCode is not null)
			await settings.SaveAsync(new Setting { OrganizationId = org, Group = "auth", Name = "recovery_code",
				Payload = hasher.Hash(RecoveryCode.Normalize(recoveryCode)) });

		var window = (Window?)null;

		// Device config and token store both live in the temp folder, keeping the rig's remembered
		// login target apart from any real device files.
		var deviceConfig = new DeviceConfigService(Path.Combine(temp, "device.json"));
		deviceConfig.RememberLoginTarget(org, Guid.NewGuid());

		var tokenStore = new LocalTokenStore(Path.Combine(temp, "session.json"));
		var auth = scopeServices.GetRequiredService<LocalAuthService>();
		var session = new SessionService();
		var nav = new ProbeNavigation();
		// The view model gets the rig's own session and ProbeNavigation instances, which the
		// returned LoginRig exposes. The same session is shared with the PasswordChanger.
		var vm = new LoginViewModel(auth, session, new LoginTargetResolver(tokenStore, deviceConfig, auth), nav,
			scopeServices.GetRequiredService<Audit.Abstractions.IAuditLogger>(),
			scopeServices.GetRequiredService<Valdarex.Ui.Core.Views.License.LicenseViewModel>(),
			scopeServices.GetRequiredService<IDialogService>(), settings, localization,
			scopeServices.GetRequiredService<UserLanguagePreference>(),
			scopeServices.GetRequiredService<PasswordRecoveryService>(),
			scopeServices.GetRequiredService<PasswordResetRequestStore>(),
			new Valdarex.Ui.Core.Views.Account.PasswordChanger(scopeServices.GetRequiredService<Valdarex.Auth.Abstractions.IUserRepository>(),
				hasher, session, null),
			scopeServices.GetRequiredService<IApplicationHost>(), null, null);

		var loginFrame = new Frame { Width = 800, Height = 760 };
		var root = new Grid { Width = 800, Height = 760, Children = { loginFrame } };

		window = new Window { Content = root };
		window.AppWindow.Move(new PointInt32(-8000, -8000));
		window.Activate();
		// The view model is passed as the navigation parameter to LoginPage.
		loginFrame.Navigate(typeof(LoginPage), vm);

		Func<Task> cleanup = () =>
		{
			return Task.CompletedTask;
		};

		// On each failure path the cleanup delegate runs before the failure is returned. On
		// success, the same delegate is handed to the LoginRig.
		if (loginFrame.Content is not LoginPage page)
		{
			await cleanup();
			return (null, "the frame did not produce a LoginPage");
		}
		// Success requires a TextBlock under the page whose text equals RecoveryProbeName exactly.
		// The 2 is passed to WaitUntilAsync as its limit.
		if (!await WaitUntilAsync(() => FindAllDescendants<TextBlock>(page).Any(t => t.Text == RecoveryProbeName), 2))
		{
			await cleanup();
			return (null, "the probe user's tile never appeared on the login");
		}

		// Waits an extra 150 ms after the tile appears before the rig is returned.
		await Task.Delay(150);
		return (new LoginRig(window, loginFrame, page, vm, nav, session, probe, cleanup), null);
	}
}
