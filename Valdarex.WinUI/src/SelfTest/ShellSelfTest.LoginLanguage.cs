/*
 * Holds three screen-level checks. The sign-in language probe adds a scratch user to the scoped
 * database and builds a login view model on temporary device and session files. It starts in
 * Spanish, picks English on the sign-in screen, signs in, then reads both the current language and
 * the saved preference; its finally block undoes the database rows, the language and the folder.
 * The gradient encoder produces image bytes in any WinRT encoder format, with an optional EXIF
 * orientation. The centering check mounts each parameterless view off-screen, records what loaded
 * and what was unlabelled, and then measures siblings on the same report.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.WinUI.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Debug-only checks of the window at the screen level. The behaviour
/// checks catch a page that stops responding; the signals here catch a page that works but
/// looks wrong.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Whether a language picked on the sign-in screen is kept after signing in and saved as
    /// the person's preference, checked against a scratch user.
    /// </summary>
    /// <returns>Null when the language is kept and saved; otherwise what went wrong.</returns>
    public static async Task<string?> ProbeLoginLanguageAsync(IServiceProvider services)
    {
        // A fresh GUID per run keeps the device and session files apart from any real ones and
        // from other runs.
        var folder = Path.Combine(
            Path.GetTempPath(),
            "valdarex-selftest-loginlang-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);

        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        var hasher = scope.ServiceProvider.GetRequiredService<IPasswordHasher>();
        var localization = services.GetRequiredService<Ui.Core.Localization.ILocalizationService>();
        // Kept so the finally block can put the language back even when the check fails or throws.
        var originalLanguage = localization.CurrentLanguage;

        // Disabling the SoftDelete filter lets soft-deleted users count too; with no users at all
        // FirstOrDefaultAsync yields Guid.Empty.
        var orgId = await db.Users
            .IgnoreQueryFilters(["SoftDelete"])
            .Select(u => u.OrganizationId)
            .FirstOrDefaultAsync();
        if (orgId == Guid.Empty)
            return "the isolated database has no user, so there is no organization to sign in to";

        // Hashed with the registered hasher so that signing in later with "secret1" can match it.
        var probe = new Valdarex.Auth.Entities.User
        {
            OrganizationId = orgId,
            Name = "Selftest Lang",
            Email = "selftest-lang@x.test",
            PasswordHash = hasher.Hash("secret1"),
        };
        db.Users.Add(probe);
        // Saved before the try, so cleanup only runs for a user that was actually written.
        await db.SaveChangesAsync();

        try
        {
            var device = new Ui.Core.Infrastructure.Auth.DeviceConfigService(
                Path.Combine(folder, "device.json"));
            // Writes the organization as the login target into the scratch device.json; the second
            // value is just a fresh random Guid.
            device.RememberLoginTarget(orgId, Guid.NewGuid());

            var tokens = new Ui.Core.Infrastructure.Auth.LocalTokenStore(Path.Combine(folder, "session.json"));
            var auth2 = scope.ServiceProvider.GetRequiredService<Ui.Core.Infrastructure.Auth.LocalAuthService>();
            var navigation = new NoShellNavigation();
            // Built by hand with NoShellNavigation, so the number of shell openings can be read
            // back from ShellCalls.
            var vm = new Valdarex.Ui.Core.Views.Login.LoginViewModel(
                auth2,
                new Valdarex.Ui.Core.Services.SessionService(),
                new Ui.Core.Infrastructure.Auth.LoginTargetResolver(tokens, device, auth2),
                navigation,
                scope.ServiceProvider.GetRequiredService<Valdarex.Audit.Abstractions.IAuditLogger>(),
                scope.ServiceProvider.GetRequiredService<Ui.Core.Views.License.LicenseViewModel>(),
                scope.ServiceProvider.GetRequiredService<Ui.Core.Services.IDialogService>(),
                scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ISettingsRepository>(),
                localization,
                scope.ServiceProvider.GetRequiredService<Ui.Core.Services.UserLanguagePreference>(),
                recovery: null,
                resetRequests: null,
                passwordChanger: null!,
                applicationHost: null,
                businesses: null,
                null);

            // Starting in Spanish makes the later switch to English a real change rather than a
            // value already in place.
            localization.SetLanguage("es");
            await vm.InitializeAsync();

            // Found by user id; a missing tile means InitializeAsync did not list the probe.
            var tile = vm.Accounts.FirstOrDefault(a => a.UserId == probe.Id);
            if (tile is null)
                return "the probe user has no tile";

            vm.SelectAccountCommand.Execute(tile);
            tile.Password = "secret1";
            // English is picked after the account and password are set and before signing in,
            // which is the order under test.
            vm.SetLanguageCommand.Execute("en");
            await vm.SignInWithAccountCommand.ExecuteAsync(tile);

            // Zero means the sign-in failed; more than one means the shell opened twice.
            if (navigation.ShellCalls != 1)
                return $"signing in opened the shell {navigation.ShellCalls} times, expected once";

            if (localization.CurrentLanguage != "en")
                return "after signing in the language is \"" + localization.CurrentLanguage
                    + "\", the person had picked English";

            // Read back from storage rather than from the view model, so it proves the preference
            // was persisted.
            var saved = await scope.ServiceProvider
                .GetRequiredService<Ui.Core.Services.UserLanguagePreference>()
                .GetAsync(orgId, probe.Id);
            if (saved != "en")
                return "the saved preference is \"" + (saved ?? "none") + "\", expected \"en\"";

            return null;
        }
        finally
        {
            localization.SetLanguage(originalLanguage);
            // Removes every user-scope setting of the probe, including the saved language, before
            // the user; one SaveChanges commits both.
            db.Settings.RemoveRange(db.Settings
                .IgnoreQueryFilters(["SoftDelete"])
                .Where(s => s.Scope == Valdarex.Catalog.Enums.SettingScope.User && s.ScopeId == probe.Id));
            db.Users.Remove(probe);
            await db.SaveChangesAsync();
            // Only IOException is swallowed; other errors still surface.
            try { Directory.Delete(folder, recursive: true); }
            catch (IOException) { /* a scratch folder left behind is harmless */ }
        }
    }

    /// <summary>
    /// Encodes a gradient test image of the given size with the given encoder, optionally
    /// tagged with an EXIF orientation.
    /// </summary>
    private static async Task<byte[]> EncodeGradientImageAsync(
        int width, int height, Guid encoderId, ushort? exifOrientation)
    {
        // Four bytes per pixel in BGRA order: with width 100, x=50 gives blue 50*255/100 = 127;
        // green follows y and red the diagonal; alpha stays opaque.
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var offset = (y * width + x) * 4;
                pixels[offset] = (byte)(x * 255 / width);
                pixels[offset + 1] = (byte)(y * 255 / height);
                pixels[offset + 2] = (byte)((x + y) * 255 / (width + height));
                pixels[offset + 3] = 255;
            }
        }

        // Bgra8 matches the byte order filled above, and Ignore alpha treats every pixel as
        // opaque.
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            pixels.AsBuffer(), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Ignore);
        using var stream = new InMemoryRandomAccessStream();

        var encoder = await BitmapEncoder.CreateAsync(encoderId, stream);
        encoder.SetSoftwareBitmap(bitmap);
        // The orientation is set only when given, typed as UInt16 under System.Photo.Orientation.
        if (exifOrientation is ushort orientation)
        {
            await encoder.BitmapProperties.SetPropertiesAsync(new BitmapPropertySet
            {
                ["System.Photo.Orientation"] = new BitmapTypedValue(orientation, Windows.Foundation.PropertyType.UInt16),
            });
        }
        // Until the flush the stream does not hold the full encoded image.
        await encoder.FlushAsync();

        // Encoding leaves the position at the end, so it is rewound before reading the bytes.
        stream.Seek(0);
        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream);
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Mounts every view of the views namespace in an off-screen window, records which ones
    /// load, scans them for unlabelled fields and then measures sibling controls.
    /// </summary>
    private static async Task<CenteringReport> RunCenteringCheckAsync(IServiceProvider services)
    {
        var report = new CenteringReport();
        RestoreSessionIfNeeded(services);

        // Candidates are concrete UserControl or Page types in CheckoutDialogView's namespace that
        // have a parameterless constructor; ordinal sorting keeps report order stable across runs.
        var viewTypes = typeof(CheckoutDialogView).Assembly.GetTypes()
            .Where(t => t.Namespace == typeof(CheckoutDialogView).Namespace
                && (t.IsSubclassOf(typeof(UserControl)) || t.IsSubclassOf(typeof(Page)))
                && !t.IsAbstract
                && t.GetConstructor(Type.EmptyTypes) != null)
            .OrderBy(t => t.Name, StringComparer.Ordinal)
            .ToList();

        foreach (var viewType in viewTypes)
        {
            FrameworkElement? view = null;
            Window? window = null;
            try
            {
                try
                {
                    view = (FrameworkElement)Activator.CreateInstance(viewType)!;
                    // A fixed 640x900 host inside a 700x960 window gives every view the same space
                    // to lay out in.
                    var host = new Grid { Width = 640, Height = 900 };
                    host.Children.Add(view);
                    window = new Window { Content = host };
                    // Moved far off-screen so the check runs without a visible window.
                    window.AppWindow.Move(new PointInt32(-8000, -8000));
                    window.AppWindow.Resize(new SizeInt32(700, 960));
                    window.Activate();
                    // Gives the activated window a short time to render before layout is forced.
                    await Task.Delay(120);

                    view.UpdateLayout();
                    // Any exception in this inner block, from construction to scanning, is listed
                    // under NotMounted with its type name.
                    report.Mounted.Add(viewType.Name);
                    ScanForUnlabelledFields(view, viewType.Name, report);
                }
                catch (Exception ex)
                {
                    report.NotMounted.Add(viewType.Name + " (" + ex.GetType().Name + ")");
                }
            }
            finally
            {
                // Errors from closing are swallowed so one bad view does not stop the loop.
                try { window?.Close(); }
                catch { /* a window that failed to open may not close */ }
            }
        }

        // Sibling measurement runs once, after every view has been tried.
        await MeasureSiblingControlsAsync(report);
        return report;
    }
}
