/*
 * Small holder classes for self-test state and predicates: each keeps in fields what its methods
 * read, so a wait condition or a row or card matcher can be passed around as a method.
 * LanguageRebuildCheck drives a full language switch from the account drawer and checks that the
 * rebuilt shell carries the session, cart, user and screen over. LicenseDialogCheck inspects a
 * licence dialog opened elsewhere. The rest hold ids, view models, pages or seeding state for the
 * product, transfer, login and layout checks; several store a lambda in a Func field the first
 * time it is needed and reuse it on later calls.
 */
using Valdarex.WinUI.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private sealed partial class LanguageRebuildCheck
    {
        /// <summary>
        /// Must be set before RunAsync, which resolves every service it uses from it.
        /// </summary>
        public System.IServiceProvider services;

        /// <summary>Lands on the POS with a cart, changes the language from Mi cuenta, and checks the rebuild carried everything there was: the session, the cart, the user, the place the user was.</summary>
        internal async Task<string> RunAsync()
        {
            var loc = services.GetRequiredService<Valdarex.Ui.Core.Localization.ILocalizationService>();
            var session = services.GetRequiredService<Valdarex.Ui.Core.Services.ISessionService>();
            var cart = services.GetRequiredService<Valdarex.Ui.Core.Services.ICartService>();
            var presenter = services.GetRequiredService<Valdarex.WinUI.Shell.WinUiShellPresenter>();
            // The starting language is kept so that finally can restore it whatever the outcome.
            var originalLanguage = loc.CurrentLanguage;

            // Guid.Empty marks that the session was never read; finally then skips writing back
            // the user's language preference.
            var userId = Guid.Empty;
            var orgId = Guid.Empty;
            Valdarex.WinUI.Shell.ShellWindow oldWindow = null;
            Valdarex.WinUI.Shell.ShellWindow newWindow = null;
            Valdarex.Ui.Core.Shell.ShellViewModel shell = null;
            Valdarex.Ui.Core.Shell.ShellViewModel newShell = null;
            Valdarex.WinUI.Navigation.WinUiNavigationService navigation = null;
            // Set by the old window's Closed handler; the replacement wait needs it to be true.
            var oldClosed = false;

            try
            {
                using (var shellScope = services.CreateScope())
                {
                    // The shell starts in Spanish so that switching to "en" is a real change and
                    // the two navigation labels can differ.
                    loc.SetLanguage("es");

                    // The helper returns the window, the shell, the navigation service and a
                    // failure message; the first three are stored before the failure is checked,
                    // so finally can close whatever did open.
                    var opened = await OpenShellWindowAsync(services, shellScope);
                    oldWindow = opened.Item1;
                    shell = opened.Item2;
                    navigation = opened.Item3;
                    if (opened.Item4 is { } openFailure)
                    {
                        return openFailure;
                    }

                    // The ids are read here so the rebuilt session can be compared against them
                    // later.
                    userId = session.UserId;
                    orgId = session.OrganizationId;

                    oldWindow.Closed += (_, _) => oldClosed = true;
                    // The presenter adopts the old window, and its CurrentWindow is later watched
                    // to see a different ShellWindow take over.
                    presenter.Adopt(oldWindow);

                    shell.NavigateToPosCommand.Execute(null);
                    if (!await WaitUntilAsync(() => shell.CurrentViewModel is Valdarex.Ui.Core.Views.POS.PosViewModel, 2))
                    {
                        return "the shell never reached the POS";
                    }

                    // The cart is cleared before the single item is added, so the after-rebuild
                    // check can require a count of exactly one.
                    cart.Clear();
                    cart.Items.Add(new Valdarex.Ui.Core.Views.POS.CartItem("Selftest language item", 1m, 5m, "CUP"));

                    // The Spanish label is kept to show later that the English one is different.
                    var esPos = NavEntryText(oldWindow, "pos");
                    if (esPos != loc.Get("Str_Nav_POS"))
                    {
                        return $"before the switch the POS entry reads \"{esPos}\"";
                    }

                    // Opening the account drawer provides the language setting; setting its
                    // SelectedLanguage to "en" is what triggers the rebuild.
                    shell.OpenAccountCommand.Execute(null);
                    if (!await WaitUntilAsync(() => shell.DrawerStack.Any(d => d.ViewModel is Valdarex.Ui.Core.Views.Account.AccountViewModel), 2))
                    {
                        return "Mi cuenta never opened";
                    }

                    ((Valdarex.Ui.Core.Views.Account.AccountViewModel)shell.DrawerStack.First(d => d.ViewModel is Valdarex.Ui.Core.Views.Account.AccountViewModel).ViewModel).SelectedLanguage = "en";

                    // The rebuild counts only when the old window has closed and the presenter
                    // holds a ShellWindow that is not the old one.
                    if (!await WaitUntilAsync(() => oldClosed && presenter.CurrentWindow is Valdarex.WinUI.Shell.ShellWindow w && !ReferenceEquals(w, oldWindow), 2))
                    {
                        return "changing the language from Mi cuenta did not replace the shell window";
                    }

                    newWindow = (Valdarex.WinUI.Shell.ShellWindow)presenter.CurrentWindow;
                    // The new window is moved off-screen like the first, so it stays out of view
                    // while it is checked.
                    newWindow.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));

                    if (!await WaitUntilAsync(() => ((Microsoft.UI.Xaml.FrameworkElement)newWindow.Content).XamlRoot is not null, 2))
                    {
                        return "the new shell window never laid out";
                    }

                    // The rebuilt shell is reached through the new window's root DataContext; a
                    // missing or different type fails the check.
                    if (((Microsoft.UI.Xaml.FrameworkElement)newWindow.Content).DataContext is not Valdarex.Ui.Core.Shell.ShellViewModel nextShell)
                    {
                        return "the new window has no shell view model";
                    }

                    newShell = nextShell;

                    if (loc.CurrentLanguage != "en")
                    {
                        return $"the language is \"{loc.CurrentLanguage}\" after the switch";
                    }

                    var enPos = NavEntryText(newWindow, "pos");
                    // The new label must match the English localized text and differ from the
                    // Spanish one recorded earlier.
                    if (enPos != loc.Get("Str_Nav_POS") || enPos == esPos)
                    {
                        return $"the new shell's POS entry reads \"{enPos}\" (Spanish was \"{esPos}\")";
                    }

                    if (!await WaitUntilAsync(() => newShell.CurrentViewModel is Valdarex.Ui.Core.Views.POS.PosViewModel, 2))
                    {
                        return $"the new shell is on {newShell.CurrentViewModel?.GetType().Name ?? "nothing"}, not the POS";
                    }

                    // The POS section must also be the highlighted one, not only the current page.
                    if (newShell.ActiveSection != "pos")
                    {
                        return $"the new shell highlights \"{newShell.ActiveSection}\"";
                    }

                    if (cart.Items.Count != 1 || cart.Items[0].Description != "Selftest language item")
                    {
                        return "the cart lost its item in the rebuild";
                    }

                    // The session must be the same instance from the container, keep both ids and
                    // still be authenticated.
                    if (!ReferenceEquals(session, services.GetRequiredService<Valdarex.Ui.Core.Services.ISessionService>())
                        || session.UserId != userId || session.OrganizationId != orgId || !session.IsAuthenticated)
                    {
                        return "the session changed in the rebuild";
                    }

                    if (newShell.DrawerStack.Count != 0)
                    {
                        return "the new shell opened with a drawer";
                    }

                    // The rebuilt shell must announce the localized language-saved message.
                    if (newShell.Announcement != loc.Get("Str_Account_LanguageSaved"))
                    {
                        return $"the new shell announces \"{newShell.Announcement}\"";
                    }

                    if (newShell.UserName != shell.UserName)
                    {
                        return "the new shell shows another user";
                    }

                    return null;
                }
            }
            finally
            {
                // Cleanup first releases the presenter and empties the cart, whether the check
                // passed or failed.
                presenter.Adopt(null);
                cart.Clear();

                // Without a new window the old one is closed here with its shell and navigation;
                // once a new window exists, the old one has already closed during the switch.
                if (shell is not null && navigation is not null && newWindow is null)
                {
                    CloseShellWindow(oldWindow, shell, navigation);
                }

                newShell?.Detach();
                newWindow?.Close();

                // The language is restored, and the user's stored preference is reset in a fresh
                // scope, but only when a user id was read.
                loc.SetLanguage(originalLanguage);
                if (userId != Guid.Empty)
                {
                    await services.CreateScope().ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Services.UserLanguagePreference>().SetAsync(orgId, userId, originalLanguage);
                }
            }
        }
    }
    /// <summary>
    /// Carries the dialog service and localization that LicenseDialogCheck reads.
    /// </summary>
    private sealed class LicenseDialogContext
    {
        public WinUiDialogService dialogs;
        public Valdarex.Ui.Core.Localization.ILocalizationService loc;
    }
    private sealed class LicenseDialogCheck
    {
        /// <summary>
        /// The view model the dialog must be built over; it and context must both be set before
        /// RunAsync.
        /// </summary>
        public Valdarex.Ui.Core.Views.License.LicenseViewModel vm;
        public LicenseDialogContext context;
        internal async Task<string> RunAsync()
        {
            try
            {
                // Waits up to two seconds for an open dialog whose content is a ScrollViewer
                // holding an initialised LicenseContent.
                if (!await WaitUntilAsync(() => context.dialogs.OpenLicenseDialog is { Content: Microsoft.UI.Xaml.Controls.ScrollViewer { Content: Valdarex.WinUI.Views.LicenseContent content } } && content.IsInitialized, 2))
                {
                    return "ShowLicenseActivation opened no dialog with an initialised LicenseContent";
                }

                var dialog = context.dialogs.OpenLicenseDialog!;

                // The view inside that ScrollViewer must hold exactly the view model this check
                // was given.
                if (((Valdarex.WinUI.Views.LicenseContent)((Microsoft.UI.Xaml.Controls.ScrollViewer)dialog.Content!).Content!).ViewModel != vm)
                {
                    return "the dialog's view is not bound to the LicenseViewModel it was given";
                }

                // The title must equal the localized licence navigation label.
                if (dialog.Title as string != context.loc.Get("Str_Nav_License"))
                {
                    return $"the dialog is titled \"{dialog.Title}\", not \"{context.loc.Get("Str_Nav_License")}\"";
                }

                // A blank fingerprint means the view's setup never read the machine fingerprint.
                if (string.IsNullOrWhiteSpace(vm.FingerprintHash))
                {
                    return "the dialog never read the fingerprint";
                }

                return null;
            }
            finally
            {
                // The dialog is hidden in finally so it does not stay open for later checks.
                context.dialogs.OpenLicenseDialog?.Hide();
            }
        }
    }
    /// <summary>
    /// Matches transfer and POS rows by product Id; the Func field is filled lazily by
    /// TransfersPageWait.
    /// </summary>
    private sealed class ProductIdMatch
    {
        public Guid productId;
        public Func<Valdarex.Ui.Core.Views.Transfers.TransferTileRow, bool> transferRowMatch;
        internal bool MatchesTransferRow(Valdarex.Ui.Core.Views.Transfers.TransferTileRow p)
            =>
            (p.Product).Id == productId;
        internal bool MatchesPosRow(Valdarex.Ui.Core.Views.POS.PosProductRow p)
            =>
            (p.Product).Id == productId;
    }
    private sealed class LocationsWait
    {
        public Valdarex.Ui.Core.Views.Nomenclators.LocationsViewModel vm;
        /// <summary>
        /// True once at least two locations are listed.
        /// </summary>
        internal bool HasTwoLocations()
            =>
            vm.Locations.Count >= 2;
    }
    private sealed class TransfersPageWait
    {
        public Valdarex.WinUI.Views.TransfersPage page;
        public ProductIdMatch productMatch;
        internal bool ProductListed()
        {
            var vm = page.ViewModel;
            // Returns false while the page has no view model; on the first call it builds and
            // stores a product Id matcher, which later calls reuse.
            return vm is not null && vm.Products.Any(productMatch.transferRowMatch ?? (productMatch.transferRowMatch = p => (p.Product).Id == productMatch.productId));
        }
        /// <summary>
        /// True once FindStepper finds a stepper inside the page's LinesRepeater.
        /// </summary>
        internal bool StepperShown() =>
            !(Valdarex.WinUI.Views.TransfersPage.FindStepper((Microsoft.UI.Xaml.Controls.ItemsRepeater)page.FindName("LinesRepeater")) is null);
    }
    private sealed class TransferCardWait
    {
        public Valdarex.Ui.Core.Views.Transfers.TransferTileRow row;
        public TransfersPageWait pageWait;
        public Func<Valdarex.WinUI.Controls.ProductCard, bool> cardMatch;
        /// <summary>
        /// Searches every ProductCard under ProductsRepeater; on the first call MatchesCard is
        /// stored as the matcher and reused afterwards.
        /// </summary>
        internal bool CardShown()
            =>
            FindAllDescendants<Valdarex.WinUI.Controls.ProductCard>((Microsoft.UI.Xaml.Controls.ItemsRepeater)pageWait.page.FindName("ProductsRepeater")).Any(cardMatch ?? (cardMatch = MatchesCard));
        /// <summary>
        /// Cards are matched by product name rather than by Id, so any card carrying the same name
        /// counts.
        /// </summary>
        internal bool MatchesCard(Valdarex.WinUI.Controls.ProductCard c)
            =>
            c.ProductName == row.Product.Name;
        internal bool IsCardForRow(Valdarex.WinUI.Controls.ProductCard c)
            =>
            c.ProductName == row.Product.Name;
    }
    private sealed class PosCardMatch
    {
        public Valdarex.Ui.Core.Views.POS.PosProductRow row;
        public Func<Valdarex.WinUI.Controls.ProductCard, bool> cardMatch;
        internal bool MatchesCard(Valdarex.WinUI.Controls.ProductCard c)
            =>
            c.ProductName == row.Product.Name;
    }
    private sealed class CardNoteCheck
    {
        public string note;
        public Valdarex.WinUI.Controls.ProductCard card;
        public Func<Microsoft.UI.Xaml.FrameworkElement, bool> otherContent;
        internal bool IsNote(Microsoft.UI.Xaml.Controls.TextBlock t)
            =>
            t.Text == note;
        /// <summary>
        /// Maps the element's own rectangle into card coordinates; for example, an 80 by 20 element
        /// placed at (10, 30) inside the card gives Rect(10, 30, 80, 20).
        /// </summary>
        internal Windows.Foundation.Rect BoundsInCard(Microsoft.UI.Xaml.FrameworkElement e)
            =>
            e.TransformToVisual(card).TransformBounds(new Windows.Foundation.Rect(0, 0, e.ActualWidth, e.ActualHeight));
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a TextBlock counts only when it is visible,
        /// non-empty and not the note, while any Button counts regardless of its state.
        /// </summary>
        internal bool IsOtherContent(Microsoft.UI.Xaml.FrameworkElement e)
            =>
            e is Microsoft.UI.Xaml.Controls.TextBlock t && t.Text != note && t.Text.Length > 0 && t.Visibility == Microsoft.UI.Xaml.Visibility.Visible || e is Microsoft.UI.Xaml.Controls.Button;
        internal bool IsBringButton(Microsoft.UI.Xaml.Controls.Button b)
        {
            var text = b.Content as string;

            // The button's content must be a string equal to the card's BringLabel, and that label
            // must not be empty.
            return text is not null && text == card.BringLabel && card.BringLabel.Length > 0;
        }
    }
    private sealed class NavigationFlag
    {
        public bool navigated;
        /// <summary>
        /// Set to true once and never reset, so it records whether navigation happened at least
        /// once.
        /// </summary>
        internal void MarkNavigated() =>
            navigated = true;
    }
    private sealed class ProbeAccountMatch
    {
        public Valdarex.Auth.Entities.User probe;
        /// <summary>
        /// Two separate slots let the waits before and after the rebuild each store their own
        /// matcher.
        /// </summary>
        public Func<Valdarex.Ui.Core.Views.Login.LoginAccountOption, bool> accountListed;
        public Func<Valdarex.Ui.Core.Views.Login.LoginAccountOption, bool> accountListedAfterRebuild;
        internal bool IsProbe(Valdarex.Ui.Core.Views.Login.LoginAccountOption a)
            =>
            a.UserId == (probe).Id;
    }
    private sealed class LoginRebuildWait
    {
        public Valdarex.Ui.Core.Views.Login.LoginViewModel vm;
        public Valdarex.WinUI.Views.LoginPage page;
        public Microsoft.UI.Xaml.Controls.Frame frame;
        public Valdarex.WinUI.Views.LoginPage rebuilt;
        public ProbeAccountMatch probeMatch;
        /// <summary>
        /// True when the probe user is among the listed accounts and the original page is in a live
        /// tree.
        /// </summary>
        internal bool AccountShown()
            =>
            vm.Accounts.Any(probeMatch.accountListed ?? (probeMatch.accountListed = (Valdarex.Ui.Core.Views.Login.LoginAccountOption a) => a.UserId == (probeMatch.probe).Id)) && !(page.XamlRoot is null);
        /// <summary>
        /// True once the frame holds a LoginPage that is a different instance from the original.
        /// </summary>
        internal bool PageReplaced()
        {
            var content = frame.Content as Valdarex.WinUI.Views.LoginPage;

            return content is not null && !ReferenceEquals(content, page);
        }
        /// <summary>
        /// Same as AccountShown but requires the rebuilt page to be live, and stores its matcher in
        /// the second slot.
        /// </summary>
        internal bool AccountShownAfterRebuild()
            =>
            vm.Accounts.Any(probeMatch.accountListedAfterRebuild ?? (probeMatch.accountListedAfterRebuild = (Valdarex.Ui.Core.Views.Login.LoginAccountOption a) => a.UserId == (probeMatch.probe).Id)) && !(rebuilt.XamlRoot is null);
    }
    private sealed class ProbeMatch
    {
        public Valdarex.Auth.Entities.User probe;
        internal bool IsProbe(Valdarex.Ui.Core.Views.Login.LoginAccountOption a)
            =>
            a.UserId == (probe).Id;
    }
    /// <summary>
    /// One organization with two probe users, one with a PIN and one without.
    /// </summary>
    private sealed class PinProbes
    {
        public Guid org;
        public Valdarex.Auth.Entities.User withPin;
        public Valdarex.Auth.Entities.User noPin;
    }
    private sealed class LoginPickerCheck
    {
        public Valdarex.Ui.Core.Views.Login.LoginViewModel vm;
        public Valdarex.WinUI.Views.LoginPage page;
        public string shownDate;
        public Microsoft.UI.Xaml.Controls.Frame frame;
        public string titleEs;
        /// <summary>
        /// True when the picker is on, the page is live and some TextBlock on it reads the with-PIN
        /// probe's text.
        /// </summary>
        internal bool PickerShown()
            =>
            vm.ShowAccountPicker && !(page.XamlRoot is null) && FindAllDescendants<Microsoft.UI.Xaml.Controls.TextBlock>(page).Any(t => t.Text == LoginProbeWithPin);
        /// <summary>
        /// Case-insensitive substring test against the date text shown on the page.
        /// </summary>
        internal bool DateMentions(string w)
            =>
            shownDate.Contains(w, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Finds a button by its automation name and presses it through its peer, returning a
        /// message on failure or null; unlike InvokeAsync it neither checks IsEnabled nor yields.
        /// </summary>
        internal string InvokeTile(string tileName)
        {
            var tile = FindAllDescendants<Microsoft.UI.Xaml.Controls.Button>(page).FirstOrDefault(b => Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(b) == tileName);

            if (tile is null)
            {
                return $"there is no tile button for {tileName}";
            }

            var peer = Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(tile);

            if (peer.GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke) is not Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider invoke)
            {
                return "a tile button exposes no Invoke pattern";
            }

            invoke.Invoke();

            return null;
        }
        internal bool PageRebuiltInAnotherLanguage()
        {
            var content = frame.Content as Valdarex.WinUI.Views.LoginPage;

            // True once the frame holds a new LoginPage whose title text differs from the Spanish
            // title recorded earlier.
            return content is not null && !ReferenceEquals(content, page) && content.TitleTextValue != titleEs;
        }
    }
    private sealed class FitProbeSeeder
    {
        public Guid org;
        public int existing;
        public List<Valdarex.Auth.Entities.User> probes;
        public Valdarex.Auth.Abstractions.IPasswordHasher hasher;
        public Valdarex.Ui.Core.Infrastructure.Data.ValdarexDbContext db;
        public Valdarex.Auth.Entities.Role role;
        public List<string> log;
        public List<string> failures;
        public List<string> repeatedIdentity;
        internal async Task EnsureAccountsAsync(int total)
        {
            // Adds only the shortfall: for total 12, existing 3 and two probes, 7 users are
            // created; a total already reached gives zero or less and adds none.
            var toAdd = total - existing - probes.Count;
            var added = new List<Valdarex.Auth.Entities.User>();

            for (var i = 0; i < toAdd; i++)
            {
                // Indexes continue after the probes already held, so with two probes the new users
                // get indexes 2 to 8 and unique names and emails across calls.
                var index = probes.Count + added.Count;
                var user = new Valdarex.Auth.Entities.User
                {
                    OrganizationId = org,
                    Name = index % 3 == 0 ? $"Selftest Fit Usuario Con Nombre Largo {index}" : $"Selftest Fit {index}",
                    Email = $"selftest-fit-{index}@x.test",
                    PasswordHash = hasher.Hash("secret1"),
                };

                // Even indexes get a four-digit PIN with PinLength 4, so the seeded users
                // alternate between PIN and no PIN.
                if (index % 2 == 0)
                {
                    user.PinHash = hasher.Hash("2580");
                    user.PinLength = 4;
                }

                added.Add(user);
            }

            // Users are saved first; role links are added only when a role is set, in a second
            // save after the users.
            if (added.Count > 0)
            {
                db.Users.AddRange(added);
                await db.SaveChangesAsync();

                if (role is not null)
                {
                    db.UserRoles.AddRange(added.Select(u => new Valdarex.Auth.Entities.UserRole { UserId = (u).Id, RoleId = (role).Id }));
                    await db.SaveChangesAsync();
                }

                // The new users are appended to probes, so a later call counts them and adds only
                // what is still missing.
                probes.AddRange(added);
            }
        }
    }
    private sealed class FitTotal
    {
        /// <summary>
        /// The account total the layout check waits for, paired with the seeder that reaches it.
        /// </summary>
        public int total;
        public FitProbeSeeder seeder;
    }
    private sealed partial class FitLayoutCheck
    {
        public double width;
        public double height;
        public Valdarex.Ui.Core.Views.Login.LoginViewModel vm;
        public Valdarex.WinUI.Views.LoginPage page;
        public bool small;
        public FitTotal fitTotal;
        /// <summary>
        /// Ready once at least the target number of accounts is listed, the picker is shown and the
        /// page is live.
        /// </summary>
        internal bool PickerReady()
            =>
            vm.Accounts.Count >= fitTotal.total && vm.ShowAccountPicker && !(page.XamlRoot is null);
    }
}
