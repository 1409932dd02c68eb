/*
 * Drives the login page end to end in an off-screen window against the isolated database,
 * returning null when every check passes or a sentence naming the first check that failed. It
 * seeds two probe users in the first user's organization, one with a PIN and one without. It
 * builds a LoginViewModel over a temporary device config and an empty token store, then navigates
 * a Frame to LoginPage. It selects tiles and presses buttons through UI Automation peers, checking
 * after each step which controls are on screen, that the Spanish clock and date read correctly,
 * and that the layout fits 800 DIP. The finally block restores the language, closes the window,
 * and removes the probe rows and the temporary folder.
 */
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Configuration;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.ViewModels;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.WinUI.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// A failed check comes back as a message string rather than an exception, so the caller reads
    /// the result instead of catching.
    /// </summary>
    public static async Task<string?> RunAsync(IServiceProvider services)
    {
        // A fresh GUID ("N" format: 32 hex digits, no hyphens) gives each run its own folder, so
        // repeated runs never share device.json or session.json.
        var tempDir = Path.Combine(Path.GetTempPath(), "valdarex-selftest-login-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        // The scope owns the DbContext. Because it is declared before the try, it is disposed only
        // after the finally block has used the context for cleanup.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        var hasher = scope.ServiceProvider.GetRequiredService<IPasswordHasher>();
        // Localization comes from the root provider, so SetLanguage changes the whole app; the
        // finally block puts the original language back.
        var localization = services.GetRequiredService<ILocalizationService>();
        var originalLanguage = localization.CurrentLanguage;

        // IgnoreQueryFilters lets global query filters hide no rows. When the table is empty,
        // FirstOrDefaultAsync on a Guid projection yields Guid.Empty, which the next line tests.
        var org = await db.Users.IgnoreQueryFilters()
            .Select(u => u.OrganizationId)
            .FirstOrDefaultAsync();
        if (org == Guid.Empty) return "the isolated database has no user, so there is no organization to list";

        // Two probe users: one has a PIN, the other has none.
        var role = await db.Roles.IgnoreQueryFilters()
            .FirstOrDefaultAsync(r => r.OrganizationId == org && r.IsSystem);

        // PinLength 4 matches the four-digit PIN hashed on the line above.
        var withPin = new User
        {
            OrganizationId = org, Name = LoginProbeWithPin,
            Email = "selftest-ana@x.test",
            PasswordHash = hasher.Hash("secret1"),
            PinHash = hasher.Hash("2580"), PinLength = 4
        };
        // No PinHash is set, so this account has no PIN and must not be offered the PIN button.
        var noPin = new User
        {
            OrganizationId = org, Name = LoginProbeNoPin,
            Email = "selftest-beto@x.test",
            PasswordHash = hasher.Hash("secret2")
        };
        db.Users.AddRange(withPin, noPin);
        // The users are saved first so they exist before the UserRole rows below refer to
        // withPin.Id and noPin.Id.
        await db.SaveChangesAsync();

        // With no system role in the organization, both users are kept without a role and the run
        // continues.
        if (role is not null)
        {
            db.UserRoles.AddRange(
                new UserRole { UserId = withPin.Id, RoleId = role.Id },
                new UserRole { UserId = noPin.Id, RoleId = role.Id });
            await db.SaveChangesAsync();
        }

        // Declared outside the try so the finally block can close the window whichever return is
        // taken.
        Window? window = null;
        try
        {
            // A token store that holds no token, a remembered organization,
            // and the router over them.
            var deviceConfig = new DeviceConfigService(Path.Combine(tempDir, "device.json"));
            // The remembered target is the seeded organization plus a fresh random Guid as the
            // second value.
            deviceConfig.RememberLoginTarget(org, Guid.NewGuid());
            // The session file does not exist yet in the new folder, so the store starts empty;
            // together with the remembered organization this mimics the signed-out state.
            var tokenStore = new LocalTokenStore(Path.Combine(tempDir, "session.json"));
            // One LocalAuthService instance feeds both the view model and the resolver.
            var auth = scope.ServiceProvider.GetRequiredService<LocalAuthService>();
            var vm = new LoginViewModel(auth,
                services.GetRequiredService<ISessionService>(),
                new LoginTargetResolver(tokenStore, deviceConfig, auth),
                services.GetRequiredService<INavigationService>(),
                scope.ServiceProvider.GetRequiredService<Valdarex.Audit.Abstractions.IAuditLogger>(),
                scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Views.License.LicenseViewModel>(),
                scope.ServiceProvider.GetRequiredService<IDialogService>(),
                scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ISettingsRepository>(),
                localization,
                scope.ServiceProvider.GetRequiredService<UserLanguagePreference>());

            // Spanish, in a client area of 800x700 DIP.
            localization.SetLanguage("es");
            // Frame and Grid are fixed at 800x700 so the width checks further down measure against
            // a known bound.
            var frame = new Frame { Width = 800, Height = 700 };
            window = new Window
            {
                Content = new Grid
                {
                    Width = 800,
                    Height = 700,
                    Children = { frame }
                }
            };
            // Off screen: realized, measured and arranged, never seen.
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            // Activation realizes and lays out the visual tree; without it the descendant searches
            // below would find nothing.
            window.Activate();

            // The view model is passed as the navigation parameter.
            frame.Navigate(typeof(LoginPage), vm);
            var page = frame.Content as LoginPage;
            if (page is null) return "the frame did not produce a LoginPage";

            // Selects the tile that carries the given name, the way a click would.
            string? SelectTile(string name)
            {
                // Matches the first TextBlock whose Text equals the name exactly.
                var label = FindAllDescendants<TextBlock>(page).FirstOrDefault(t => t.Text == name);
                if (label is null) return $"there is no tile for \"{name}\"";
                // Walks from the label up through its parents. At each UIElement, a SelectionItem
                // pattern is tried before Invoke, so a list item is selected instead of an inner
                // button being pressed.
                for (DependencyObject? current = label; current is not null; current = VisualTreeHelper.GetParent(current))
                {
                    if (current is not UIElement element) continue;
                    var peer = FrameworkElementAutomationPeer.CreatePeerForElement(element);
                    if (peer?.GetPattern(PatternInterface.SelectionItem) is ISelectionItemProvider selectable)
                    {
                        selectable.Select();
                        return null;
                    }
                    if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invokable)
                    {
                        invokable.Invoke();
                        return null;
                    }
                }
                // Reached when the walk passes the root with neither pattern found.
                return $"the tile for \"{name}\" cannot be selected";
            }

            // The tiles are filled in after navigation, so the check polls for the with-PIN label
            // instead of reading once.
            if (!await WaitUntilAsync(() => FindAllDescendants<TextBlock>(page).Any(t => t.Text == LoginProbeWithPin), 2))
                return "after the sign-out state (empty token store, remembered organization) the account tiles never appeared";

            await Task.Delay(150); // settle

            // Both tiles are drawn.
            var tileNames = FindAllDescendants<TextBlock>(page).Select(t => t.Text).ToList();
            // The with-PIN tile is already proven by the wait above; only the no-PIN tile remains
            // to be checked.
            if (!tileNames.Contains(LoginProbeNoPin)) return "the second probe user has no tile";

            // Each tile carries its role's real name, never the raw RoleKey
            // (which would leak a "Str_*" key to the operator).
            var unresolved = vm.Accounts.FirstOrDefault(a =>
                a.Name.StartsWith("Selftest", StringComparison.Ordinal) &&
                a.RoleLabel.StartsWith("Str_", StringComparison.Ordinal));
            if (unresolved is not null)
                return "a tile shows an unresolved role key instead of the translated role name";

            // The login's own clock; the minute may have turned over since it was drawn.
            var shownCulture = LoginClock.CultureFor("es");
            // Either minute passes: if the page drew 10:59 and the clock is now 11:00, clockBefore
            // is 10:59 and matches.
            var clockNow = LoginClock.Time(DateTime.Now, shownCulture);
            var clockBefore = LoginClock.Time(DateTime.Now.AddMinutes(-1), shownCulture);
            if (page.ClockTextValue != clockNow && page.ClockTextValue != clockBefore)
                return $"the clock reads \"{page.ClockTextValue}\", the local time is \"{clockNow}\"";
            var shownDate = page.DateTextValue;

            // A case-insensitive AM or PM anywhere in the text counts as the 12-hour English
            // format.
            if (page.ClockTextValue.Contains("AM", StringComparison.OrdinalIgnoreCase) ||
                page.ClockTextValue.Contains("PM", StringComparison.OrdinalIgnoreCase))
                return "with Spanish active the clock reads \"" + page.ClockTextValue + "\" (12-hour, English)";

            // May is not in the list. A case-insensitive "may" would also match the Spanish
            // "mayo".
            var englishWord = new[]
            {
                "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday",
                "January", "February", "March", "April", "June", "July", "August",
                "September", "October", "November", "December"
            }.FirstOrDefault(w => shownDate.Contains(w, StringComparison.OrdinalIgnoreCase));
            if (englishWord is not null)
                return $"with Spanish active the date reads \"{shownDate}\" (contains \"{englishWord}\")";

            var pinButton = FindNamedElement(page, "PinButton");
            if (pinButton is null) return "the page has no PinButton";
            // With no tile selected yet, the PIN button must not be effectively visible.
            if (EffectivelyVisible(pinButton, page))
                return "Iniciar con PIN is visible before any tile is selected";

            // The no-PIN user is selected first, so the password view is checked before the
            // keypad.
            var noPinSelection = SelectTile(LoginProbeNoPin);
            if (noPinSelection is not null) return noPinSelection;
            // The short delays give bindings and visual states time to apply before the tree is
            // read again.
            await Task.Delay(200);

            if (EffectivelyVisible(pinButton, page))
                return "Iniciar con PIN shows for a user who has no PIN";
            var passwordBox = FindNamedElement(page, "TilePasswordBox");
            // IsOnScreen is stricter than EffectivelyVisible: the message asks for realized,
            // visible and a size above zero.
            if (passwordBox is null || !IsOnScreen(passwordBox, page))
                return "selecting a tile did not put its password field on screen (realized, visible, size > 0)";
            var signInButton = FindNamedElement(page, "TileSignInButton");
            if (signInButton is null || !IsOnScreen(signInButton, page))
                return "selecting a tile did not put its Iniciar sesión button on screen (realized, visible, size > 0)";

            // Switching straight to the PIN user is expected to open the keypad without pressing
            // Usar PIN.
            var withPinSelection = SelectTile(LoginProbeWithPin);
            if (withPinSelection is not null) return withPinSelection;
            await Task.Delay(200);

            var pinFirstKey = FindNamedElement(page, "PinFirstKey");
            if (pinFirstKey is null || !IsOnScreen(pinFirstKey, page))
                return "picking a user who has a PIN did not open the numeric keypad";
            // These are the same element references found for the no-PIN tile; here they must not
            // be visible at all.
            if (EffectivelyVisible(passwordBox, page) || EffectivelyVisible(signInButton, page))
                return "the password field or the sign-in button shows beside the PIN keypad (one method at a time)";
            if (EffectivelyVisible(pinButton, page))
                return "Usar PIN shows while the keypad is already open";
            var forgotButton = FindNamedElement(page, "TileForgotButton");
            // A missing forgot-password button is acceptable; only a visible one fails.
            if (forgotButton is not null && EffectivelyVisible(forgotButton, page))
                return "the forgot-password link shows on the PIN keypad";

            // The pattern both checks the type and binds usePasswordButton for the next statement.
            if (FindNamedElement(page, "UsePasswordButton") is not Button usePasswordButton)
                return "the page has no Usar contraseña button";
            // Invoking through the automation peer presses the button the way a click would.
            if (FrameworkElementAutomationPeer.CreatePeerForElement(usePasswordButton)
                    .GetPattern(PatternInterface.Invoke) is not IInvokeProvider usePassword)
                return "the Usar contraseña button exposes no Invoke pattern";
            usePassword.Invoke();
            await Task.Delay(200);

            if (!IsOnScreen(passwordBox, page) || !IsOnScreen(signInButton, page))
                return "Usar contraseña did not bring back the password field and the sign-in button";
            if (EffectivelyVisible(pinFirstKey, page))
                return "the keypad stays on screen after Usar contraseña";
            // Back on the password view, the PIN user must now be offered Usar PIN with a real
            // size.
            if (!IsOnScreen(pinButton, page))
                return "Usar PIN is hidden (or has no size) for a user who has a PIN";

            if (FrameworkElementAutomationPeer.CreatePeerForElement(pinButton)
                    .GetPattern(PatternInterface.Invoke) is not IInvokeProvider usePin)
                return "the PIN button exposes no Invoke pattern";
            usePin.Invoke();
            await Task.Delay(200);

            if (!IsOnScreen(pinFirstKey, page))
                return "pressing Usar PIN did not show the numeric keypad";
            if (EffectivelyVisible(passwordBox, page))
                return "the password field stays on screen after Usar PIN";

            // Leaves the keypad before the layout is measured.
            vm.CancelPinCommand.Execute(null);
            await Task.Delay(100);

            // The card and the tiles fit the 800 DIP width.
            var card = FindNamedElement(page, "Card");
            if (card is null) return "the page has no Card";
            // Both card edges are mapped into page coordinates, with 0.5 DIP of slack for
            // rounding. For example, a 720-wide card at x=40 spans 40..760 and passes.
            var cardRight = card.TransformToVisual(page).TransformPoint(new Point(card.ActualWidth, 0)).X;
            var cardLeft = card.TransformToVisual(page).TransformPoint(new Point(0, 0)).X;
            if (cardLeft < -0.5 || cardRight > 800.5)
                return $"at 800 DIP the card spans x={cardLeft:0.#}..{cardRight:0.#}";

            var tiles = FindNamedElement(page, "AccountTiles");
            if (tiles is null) return "the page has no AccountTiles";
            // Only the right edge of the tiles is tested against the 800 DIP bound.
            var tilesRight = tiles.TransformToVisual(page).TransformPoint(new Point(tiles.ActualWidth, 0)).X;
            if (tilesRight > 800.5)
                return $"at 800 DIP the tiles run to x={tilesRight:0.#}";

            // Switching the language from the login rewrites the title.
            var titleEs = page.TitleTextValue;
            vm.SetLanguageCommand.Execute("en");
            // English is applied through the view model's own command, and the Spanish title must
            // change within the wait.
            if (!await WaitUntilAsync(() => page.TitleTextValue != titleEs, 2))
                return "switching to English left the title as \"" + titleEs + "\"";
            // Returns to Spanish and waits before re-initializing, so the final check runs in the
            // same language as the rest.
            vm.SetLanguageCommand.Execute("es");
            await Task.Delay(300);

            // Signing out: no session file, and the tiles come back.
            tokenStore.Clear();
            await vm.InitializeAsync();
            if (!vm.ShowAccountPicker ||
                vm.Accounts.Count(a => a.Name.StartsWith("Selftest", StringComparison.Ordinal)) != 2)
                return "after signing out (no session file) the account tiles did not come back";
            // Every check passed.
            return null;
        }
        finally
        {
            // Runs on success, failure and exception alike, so a failed run does not leave the app
            // in Spanish.
            localization.SetLanguage(originalLanguage);
            window?.Close();
            // The role rows go first, then their users.
            db.UserRoles.RemoveRange(db.UserRoles.Where(ur =>
                ur.UserId == withPin.Id || ur.UserId == noPin.Id));
            db.Users.RemoveRange(withPin, noPin);
            // A single save removes the role rows and the users together.
            await db.SaveChangesAsync();
            // Only IOException is swallowed; any other exception from the delete still propagates.
            try { Directory.Delete(tempDir, recursive: true); } catch (IOException) { }
        }
    }
}
