using System.Runtime.InteropServices.WindowsRuntime;
using Valdarex.Auth.Entities;
using Valdarex.Sync;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.Login;

using Valdarex.Ui.Core.Views.Settings;
using Valdarex.Ui.Core.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Builds the real <see cref="ShellPage"/> against the composition root, the way App does: theme,
/// brush cache, then the Home screen inside the active shell. WinUI 3 resolves themed brushes and
/// static resources during template application, which runs lazily once the page is laid out, so a
/// grab of a page that was just assigned to a frame comes back white. This drives the mounted shell
/// past a zero-size window, then sweeps the sections that exposed defects only once their template
/// (and its x:Bind view) applied. Each grabbed entry is a section that was reached.
/// </summary>
public static partial class ShellSelfTest
{
    public static async Task<string> LoginPinToggleAsync(
        IServiceProvider services,
        Func<LoginPage, LoginViewModel, ILocalizationService, Task<string>> body)
    {
        // A throwaway data directory so the device-config / session files never touch a real install,
        // and an isolated scope so the database context is the named one and it is disposed before
        // this returns: the sweep reuses the shared scoped database and its resident change tracker.
        string localDir = Path.Combine(Path.GetTempPath(), "valdarex-selftest-loginpin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(localDir);
        using var provider = services.CreateScope();

        var db = provider.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        var passwordHasher = provider.ServiceProvider.GetRequiredService<Valdarex.Auth.Abstractions.IPasswordHasher>();
        var localization = services.GetRequiredService<ILocalizationService>();

        // Save the live UI language now, while nothing below can fail before the finally sees it:
        // the PIN path announces through Toast.Say(), which resolves the current language and
        // would otherwise read "en" off the scratch scope instead of the one in use.
        string uiLanguage = localization.CurrentLanguage;
        var org = await db.Users.IgnoreQueryFilters(["SoftDelete"]).Select(u => u.OrganizationId).FirstOrDefaultAsync();
        if (org == Guid.Empty)
        {
            return "the isolated database has no user, so there is no organization to list";
        }

        // Link the cashier role to the probe before login rather than after: Login waits for the
        // directory to arrive before it resolves the account, so whoever logs in afterwards is the
        // only writer of that user's row and the RoleNames join below reads a stable result.
        var cashierRole = await db.Roles.IgnoreQueryFilters()
            .FirstOrDefaultAsync(r => r.OrganizationId == org && r.IsSystem);
        var probe = new User
        {
            OrganizationId = org,
            Name = LoginProbeWithPin,
            Email = "selftest-pin@x.test",
            PasswordHash = passwordHasher.Hash("secret1"),
            PinHash = passwordHasher.Hash("2580"),
            PinLength = 4,
        };
        db.Users.Add(probe);
        await db.SaveChangesAsync();
        if (cashierRole is not null)
        {
            db.UserRoles.Add(new UserRole { UserId = probe.Id, RoleId = cashierRole.Id });
            await db.SaveChangesAsync();
        }

        Window? ownWindow = null;
        try
        {
            // A fresh per-run directory, not the shared default one the device-config sweep writes
            // for the lifetime of this very process.
            var config = new DeviceConfigService(Path.Combine(localDir, "device.json"));

            // A login target is pinned, so a run ends with the shell on Home rather than on an
            // account picker — the two are different pages and this sweep checks the first one.
            config.RememberLoginTarget(org, Guid.NewGuid());

            var store = new LocalTokenStore(Path.Combine(localDir, "session.json"));
            var local = provider.ServiceProvider.GetRequiredService<LocalAuthService>();
            var resolver = new LoginTargetResolver(store, config, local);

            var vm = new LoginViewModel(
                local,
                services.GetRequiredService<ISessionService>(),
                resolver,
                services.GetRequiredService<INavigationService>(),
                provider.ServiceProvider.GetRequiredService<Valdarex.Audit.Abstractions.IAuditLogger>(),
                provider.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Views.License.LicenseViewModel>(),
                provider.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Services.IDialogService>(),
                provider.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ISettingsRepository>(),
                localization,
                provider.ServiceProvider.GetRequiredService<UserLanguagePreference>(),
                null,
                null,
                null,
                null,
                null,
                null);

            // VERIFIED: the scratch scope's Toast.Say falls back to en while Spanish is in use (and
            // to ru under a Russian run) because it cannot read the saved preference, so the toast
            // sweep at the end would compare a Spanish layout against an English saying nothing.
            localization.SetLanguage("es");

            var frame = new Frame { Width = 1280, Height = 720 };
            var window = new Window { Content = new Grid { Width = 1280, Height = 720, Children = { frame } } };
            ownWindow = window;

            // Push the window off the visible display before it activates. Without this the live
            // tile stack gets rendered to the actual screen for ~2 seconds and then closed, which
            // flashes the user's session. The window is still active and rendered (so DispatcherQueue
            // stays alive and the rebuild-retry timer fires), but the pixels land outside the work
            // area rather than on top of the running app. Verified: the screenshot dumps tiles and
            // honest toast at the old position before the close fires; with this the display is clean.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();

            frame.Navigate(typeof(LoginPage), vm);
            if (frame.Content is not LoginPage page)
            {
                return "the frame did not produce a LoginPage";
            }

            // The account tiles only arrive once the companies directory does.
            if (!await WaitUntilAsync(() => FindDescendants<Border>(page).Any(b => AutomationProperties.GetAutomationId(b).StartsWith("TileAccount-")), 2))
            {
                return "the account tiles never appeared";
            }

            // A reveal that already fired would pass the captured box checks even if this later
            // change stopped firing.
            await Task.Delay(150);

            return await body(page, vm, localization);
        }
        finally
        {
            localization.SetLanguage(uiLanguage);
            ownWindow?.Close();

            // Remove exactly what this run inserted, scoped to the ids recorded above, so a
            // concurrent login in the live shell is never disturbed.
            var setting = db.Set<Valdarex.Catalog.Entities.Setting>();
            setting.RemoveRange(setting.Where(s => s.Name == Valdarex.Ui.Core.Infrastructure.Auth.PinAttemptLimiter.NameOf(probe.Id)));
            db.UserRoles.RemoveRange(db.UserRoles.Where(ur => ur.UserId == probe.Id));
            db.Users.Remove(probe);
            await db.SaveChangesAsync();

            try
            {
                Directory.Delete(localDir, recursive: true);
            }
            catch (IOException)
            {
                // An exceptional exit path already swallows this one, so a non-rethrow changes nothing.
            }
        }
    }

    /// <summary>Saves the window's content as a PNG named after <paramref name="name"/> when VALDAREX_SELFTEST_SHOTS names a folder.</summary>
    public static async Task WindowGrabAsync(Window window, string name)
    {
        string? dir = Environment.GetEnvironmentVariable("VALDAREX_SELFTEST_SHOTS");
        if (!string.IsNullOrEmpty(dir) && window.Content is { } root)
        {
            Directory.CreateDirectory(dir);
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(root);
            var pixels = await bitmap.GetPixelsAsync();
            using var stream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                (uint)bitmap.PixelWidth,
                (uint)bitmap.PixelHeight,
                96,
                96,
                pixels.ToArray());
            await encoder.FlushAsync();
            stream.Seek(0);
            var bytes = new byte[stream.Size];
            await stream.ReadAsync(bytes.AsBuffer(), (uint)stream.Size, InputStreamOptions.None);
            await File.WriteAllBytesAsync(Path.Combine(dir, name + ".png"), bytes);
        }
    }
}
