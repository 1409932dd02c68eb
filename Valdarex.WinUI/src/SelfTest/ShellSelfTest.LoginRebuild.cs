using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Login;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// End-to-end, launch-only verification of behavior that needs real WinUI pages: logging back in
/// after the login page is rebuilt.
/// <para>
/// The device file and the saved session are pointed at a private temporary folder. The probe
/// user and its saved settings are removed and the UI language is restored in the
/// <c>finally</c>, even when a check fails.
/// </para>
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Runs the login-page round trip end to end and returns a human-readable failure message, or
    /// null on success.
    /// </summary>
    public static async Task<string?> RunLoginPageRebuildRoundTripAsync(IServiceProvider services)
    {
        var selftestRoot = Path.Combine(Path.GetTempPath(), "valdarex-selftest-loginrebuild-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(selftestRoot);

        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        var hasher = scope.ServiceProvider.GetRequiredService<Valdarex.Auth.Abstractions.IPasswordHasher>();
        var localization = services.GetRequiredService<ILocalizationService>();
        var originalLanguage = localization.CurrentLanguage;

        // The probe user belongs to the organization that already exists in the local database.
        var organizationId = await db.Users.IgnoreQueryFilters(["SoftDelete"]).Select(u => u.OrganizationId).FirstOrDefaultAsync();
        if (organizationId == Guid.Empty)
            return "the isolated database has no user, so there is no organization to sign in to";

        var probe = new Valdarex.Auth.Entities.User
        {
            OrganizationId = organizationId,
            Name = "Selftest Rebuild",
            Email = "selftest-rebuild@x.test",
            PasswordHash = hasher.Hash("secret1")
        };
        db.Users.Add(probe);
        await db.SaveChangesAsync();

        Window? window = null;
        try
        {
            var device = new Valdarex.Ui.Core.Infrastructure.Auth.DeviceConfigService(Path.Combine(selftestRoot, "device.json"));
            device.RememberLoginTarget(organizationId, Guid.NewGuid());

            var tokenStore = new Valdarex.Ui.Core.Infrastructure.Auth.LocalTokenStore(Path.Combine(selftestRoot, "session.json"));
            var localAuth = scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Infrastructure.Auth.LocalAuthService>();
            var shell = new NoShellNavigation();
            var model = new LoginViewModel(localAuth, new Valdarex.Ui.Core.Services.SessionService(),
                new Valdarex.Ui.Core.Infrastructure.Auth.LoginTargetResolver(tokenStore, device, localAuth),
                shell, scope.ServiceProvider.GetRequiredService<IAuditLogger>(),
                scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Views.License.LicenseViewModel>(),
                scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Services.IDialogService>(),
                scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ISettingsRepository>(),
                localization,
                scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Services.UserLanguagePreference>());

            // Start in Spanish so that tapping EN is a real change.
            localization.SetLanguage("es");

            var frame = new Frame { Width = 800, Height = 700 };
            window = new Window { Content = new Grid { Width = 800, Height = 700, Children = { frame } } };
            // Park it off-screen: the test must not flash a window over the desktop of whoever is
            // running the self-test.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();

            frame.Navigate(typeof(Valdarex.WinUI.Views.LoginPage), model);
            if (frame.Content is not Valdarex.WinUI.Views.LoginPage page)
                return "the frame did not produce a LoginPage";
            if (!await WaitUntilAsync(() => page.TopInteractive.OfType<Button>().Any(b =>
                    b.Tag is LoginAccountOption option && option.UserId == probe.Id), 2))
                return "the probe user's tile never appeared";

            var enButton = page.TopInteractive.OfType<Button>().LastOrDefault();
            if (enButton is null)
                return "the login has no EN button";
            if (FrameworkElementAutomationPeer.CreatePeerForElement(enButton).GetPattern(PatternInterface.Invoke) is not IInvokeProvider invokeProvider)
                return "the EN button exposes no Invoke pattern";
            invokeProvider.Invoke();
            if (!await WaitUntilAsync(() => frame.Content is Valdarex.WinUI.Views.LoginPage current && !ReferenceEquals(current, page), 2))
                return "tapping EN did not rebuild the login page";

            var rebuilt = (Valdarex.WinUI.Views.LoginPage)frame.Content;
            if (!await WaitUntilAsync(() => rebuilt.TopInteractive.OfType<Button>().Any(b =>
                    b.Tag is LoginAccountOption option && option.UserId == probe.Id), 2))
                return "after the rebuild the probe user's tile never came back";

            var account = model.Accounts.First(option => option.UserId == probe.Id);
            model.SelectAccountCommand.Execute(account);
            account.Password = "secret1";
            await model.SignInWithAccountCommand.ExecuteAsync(account);

            if (shell.ShellCalls != 1)
                return $"signing in opened the shell {shell.ShellCalls} times, expected once";
            if (localization.CurrentLanguage != "en")
                return "after the page rebuilt and the person signed in the language is \"" + localization.CurrentLanguage + "\", they had picked English";

            var savedLanguage = await scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Services.UserLanguagePreference>()
                .GetAsync(organizationId, probe.Id);
            if (savedLanguage != "en")
                return $"the saved preference is \"{savedLanguage ?? "none"}\", expected \"en\"";

            return null;
        }
        finally
        {
            // Tapping EN switches the interface language; restore it so the run leaves the
            // machine's language as it was.
            localization.SetLanguage(originalLanguage);
            window?.Close();

            // Drop the probe's own settings (its saved language) together with the probe itself.
            db.Settings.RemoveRange(db.Settings.IgnoreQueryFilters(["SoftDelete"])
                .Where(s => s.Scope == Valdarex.Catalog.Enums.SettingScope.User && s.ScopeId == probe.Id));
            db.Users.Remove(probe);
            await db.SaveChangesAsync();
            try { Directory.Delete(selftestRoot, recursive: true); } catch (IOException) { }
        }
    }
}
