using System.Globalization;
using System.Windows.Input;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The checks for the two findings that only show when the
    /// app is drawn for real, because each one is a piece of WinUI the headless view
    /// factory answers badly or not at all.
    /// </summary>
    private static async Task AddDatePickerAndToggleChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        _ = services;

        await checkAsync("review-p3.date-picker-label-does-not-overlap-placeholder",
            DatePickerLabelDoesNotOverlapAsync);
        await checkAsync("review-p3.toggle-switch-follows-the-theme",
            () => ToggleSwitchFollowsTheThemeAsync(services));
    }

    /// <summary>
    /// Mounts the content on a real window, off screen, so the layout and the theme
    /// brushes both exist.
    /// </summary>
    private static async Task<Window> MountOffScreenAsync(
        FrameworkElement content, int width, int height)
    {
        var window = new Window { Content = content };
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        window.Activate();
        await Task.Delay(200);
        content.UpdateLayout();
        return window;
    }

    private static Windows.Foundation.Rect RectIn(FrameworkElement element, UIElement relativeTo)
    {
        GeneralTransform transform = element.TransformToVisual(relativeTo);
        return transform.TransformBounds(new Windows.Foundation.Rect(
            0, 0, element.ActualWidth, element.ActualHeight));
    }

    /// <summary>
    /// What was broken: the field caption sat at opacity 1 AND the picker typed
    /// "seleccione una fecha" over its own header, so a label that should tuck
    /// behind the box drew across it. The two must never be up together.
    /// </summary>
    private static async Task<string?> DatePickerLabelDoesNotOverlapAsync()
    {
        var empty = new FormDatePicker { Label = "Fecha prometida", Width = 320 };
        var withDate = new FormDatePicker
        {
            Label = "Fecha prometida",
            Width = 320,
            SelectedDate = DateTime.Today,
            Margin = new Thickness(0, 20, 0, 0)
        };
        var host = new StackPanel { Padding = new Thickness(20) };
        host.Children.Add(empty);
        host.Children.Add(withDate);

        Window window = await MountOffScreenAsync(host, 500, 400);
        try
        {
            var part = FindNamedElement(empty, "PickerPart") as CalendarDatePicker;
            var label = FindNamedElement(empty, "LabelText") as TextBlock;
            TextBlock? dateText = part == null ? null
                : FindAllDescendants<TextBlock>(part).FirstOrDefault(t => t.Name == "DateText");
            var knownLabel = FindNamedElement(withDate, "LabelText") as TextBlock;
            TextBlock? knownText = FindAllDescendants<TextBlock>(
                    (CalendarDatePicker)FindNamedElement(withDate, "PickerPart")!)
                .FirstOrDefault(t => t.Name == "DateText");

            if (part == null || label == null || dateText == null || knownLabel == null || knownText == null)
            {
                return "the pickers lack their parts";
            }

            // At rest the caption is inside the box and the hint stays away.
            string? failure = RestingState("resting", part);
            if (failure != null)
            {
                return failure;
            }

            if (dateText.Opacity > 0
                && !string.IsNullOrWhiteSpace(dateText.Text.Trim('\u200B')))
            {
                return $"[resting] the label rests inside the box but the field also paints \"{dateText.Text}\"";
            }

            empty.Focus(FocusState.Programmatic);
            if (!await WaitUntilAsync(() => empty.IsFloating, 2))
            {
                return "the label never floated on focus";
            }

            await Task.Delay(300);
            host.UpdateLayout();

            // Raised with nothing chosen: the hint is up and the caption has left,
            // so the hint must sit where a chosen date sits.
            failure = RestingState("floating", part);
            if (failure != null)
            {
                return failure;
            }

            if (string.IsNullOrWhiteSpace(dateText.Text)
                || dateText.Text.Contains("select a date", StringComparison.OrdinalIgnoreCase)
                || dateText.Opacity <= 0)
            {
                return $"[floating] no localized hint is shown (text \"{dateText.Text}\", opacity {dateText.Opacity})";
            }

            Windows.Foundation.Rect hint = RectIn(dateText, empty);
            Windows.Foundation.Rect held = RectIn(knownText, withDate);
            if (Math.Abs(hint.Top - held.Top) > 1 ||
                Math.Abs(hint.Height - held.Height) > 1 ||
                Math.Abs(hint.Left - held.Left) > 1)
            {
                return $"[floating] the hint is at {hint.Left:0.#},{hint.Top:0.#} {hint.Width:0.#}x{hint.Height:0.#} but a chosen date sits at {held.Left:0.#},{held.Top:0.#} {held.Width:0.#}x{held.Height:0.#}";
            }

            Windows.Foundation.Rect labelRect = RectIn(label, empty);
            Windows.Foundation.Rect knownLabelRect = RectIn(knownLabel, withDate);
            if (Math.Abs(labelRect.Top - knownLabelRect.Top) > 1)
            {
                return $"[floating] the label is at {labelRect.Top:0.#} but at {knownLabelRect.Top:0.#} when a date is chosen";
            }

            return null;
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// The other finding: the user switch drew its On state in the same lavender at
    /// the violet theme and the ocean theme, because its template painted a literal
    /// WinUiAccent* colour. After the fix one brush carries the live theme.
    /// </summary>
    private static async Task<string?> ToggleSwitchFollowsTheThemeAsync(IServiceProvider services)
    {
        var theme = services.GetRequiredService<IThemeService>();
        string original = theme.CurrentTheme;
        try
        {
            foreach (string name in new[] { "violet", "ocean" })
            {
                theme.Apply(name);
                string expected = ColorOf((Brush)Application.Current.Resources["PrimaryBrush"]);

                var toggle = new ToggleSwitch
                {
                    IsOn = true,
                    Style = (Style)Application.Current.Resources["TableToggleSwitchStyle"]
                };
                Window window = await MountOffScreenAsync(new StackPanel
                {
                    Padding = new Thickness(20),
                    Children = { toggle }
                }, 300, 200);
                try
                {
                    await Task.Delay(200);
                    var knob = FindNamedElement(toggle, "SwitchKnobBounds") as Microsoft.UI.Xaml.Shapes.Rectangle;
                    if (knob == null)
                    {
                        return $"[{name}] the ToggleSwitch template has no SwitchKnobBounds";
                    }

                    string drawn = ColorOf(knob.Fill);
                    if (drawn != expected)
                    {
                        return $"[{name}] the On fill is {drawn}, the theme's PrimaryColor is {expected}";
                    }
                }
                finally
                {
                    window.Close();
                }
            }

            return null;
        }
        finally
        {
            theme.Apply(original);
        }
    }

    /// <summary>
    /// Two checks that have to draw the real window, because both bugs live in it.
    /// </summary>
    private static async Task AddSidebarChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("review-p3b.highlighted-menu-entry-follows-the-page-on-screen",
            () => HighlightFollowsPageAsync(services));
        await checkAsync("review-p3b.sidebar-shows-the-user-chip-with-name-and-translated-role",
            () => CheckUserChipAsync(services));
    }

    /// <summary>
    /// Every text block under <paramref name="root"/> depth first.
    /// </summary>
    private static IEnumerable<TextBlock> TextBlocksIn(Microsoft.UI.Xaml.DependencyObject root)
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            Microsoft.UI.Xaml.DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBlock text)
            {
                yield return text;
            }

            foreach (TextBlock nested in TextBlocksIn(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// What was broken: the menu kept the item you clicked even after a shortcut put
    /// another page on screen, so two entries could read as open. The fix lives in
    /// <see cref="NavigationViewBehavior"/> (one pass on Navigated), so it is driven
    /// through the shell's navigation service — the same call every shortcut and
    /// breadcrumb makes — while the window is drawn for real.
    /// </summary>
    private static async Task<string?> HighlightFollowsPageAsync(IServiceProvider services)
    {
        return await WithPermissionsAsync(services, AdminKeys, async () =>
        {
            // One scope every shortcut shares, so they all return to the same Inicio
            // and the assertions can tell them apart by page. Without it each
            // navigate-to service disposes its own view model and the second one
            // pops the page the previous shortcut opened.
            using IServiceScope shellScope = services.CreateScope();
            (ShellWindow window, ShellViewModel shell, WinUiNavigationService navigation, string? setupFailure)
                = await OpenShellWindowAsync(services, shellScope);
            try
            {
                if (setupFailure is not null)
                {
                    return setupFailure;
                }

                string? notFollowing = await CheckHighlightedSectionAsync(window, shell, "at start", "dashboard");
                if (notFollowing != null)
                {
                    return notFollowing;
                }

                // A badge notification on a destination with no menu entry (only the
                // footer buttons have one): the same stale-entry failure, one level up.
                ((ICommand)shell.NavigateToOrdersCommand).Execute(null);
                notFollowing = await CheckHighlightedSectionAsync(window, shell, "Pedidos", "orders");
                if (notFollowing != null)
                {
                    return notFollowing;
                }

                navigation.NavigateTo<PosViewModel>();
                notFollowing = await CheckHighlightedSectionAsync(window, shell, "Pedidos -> POS (programmatic)", "pos");
                if (notFollowing != null)
                {
                    return notFollowing;
                }

                ((ICommand)shell.NavigateToPendingPaymentsCommand).Execute(null);
                notFollowing = await CheckHighlightedSectionAsync(window, shell, "pending payments -> Ventas", "reports");
                if (notFollowing != null)
                {
                    return notFollowing;
                }

                ((ICommand)shell.NavigateToCostSheetsCommand).Execute(null);
                notFollowing = await CheckHighlightedSectionAsync(window, shell, "Crear ficha -> Fichas", "costsheets");
                if (notFollowing != null)
                {
                    return notFollowing;
                }

                ((ICommand)shell.NavigateToLicenseCommand).Execute(null);
                notFollowing = await CheckHighlightedSectionAsync(window, shell, "notification -> Licencia", "settings");
                if (notFollowing != null)
                {
                    return notFollowing;
                }

                var entry = window.NavigationPane.MenuItems
                    .OfType<NavigationViewItem>()
                    .First(i => i.Tag as string == "dashboard");
                window.NavigationPane.SelectedItem = entry;
                notFollowing = await CheckHighlightedSectionAsync(window, shell, "menu click -> Inicio", "dashboard");
                if (notFollowing != null)
                {
                    return notFollowing;
                }

                return null;
            }
            finally
            {
                CloseShellWindow(window, shell, navigation);
            }
        });
    }

    /// <summary>
    /// What was broken: the section "Precio y costo" was also set into a row's
    /// package-item editor, a screen where every number on it describes an amount
    /// that user may or may not own — the section is the product's shared sale
    /// price, and only the price adjustment drawer may show it.
    /// </summary>
    private static async Task AddSalePriceSectionChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("sale-price.section-only-in-the-price-drawer",
            SectionOnlyInThePriceDrawerAsync);
        await checkAsync("sale-price.editor-shows-cost-today-and-paid",
            () => PriceEditorShowsCostTodayAndPaidAsync(services));
        await checkAsync("sale-price.report-row-buttons-carry-their-row",
            () => RunSalePriceRowButtonsAsync(services));
    }

    /// <summary>
    /// The price drawer explains both ways from the cost at the current rate:
    /// the cost line holds a richer sentence naming the
    /// foreign code, and the reference line holds what was paid.
    /// </summary>
    private static async Task<string?> PriceEditorShowsCostTodayAndPaidAsync(IServiceProvider services)
    {
        string? copy = DatabaseIsAnIsolatedCopy(services);
        if (copy is not null)
        {
            return copy;
        }

        RestoreSessionIfNeeded(services);
        using IServiceScope scope = services.CreateScope();
        IServiceProvider sp = scope.ServiceProvider;
        ISessionService session = sp.GetRequiredService<ISessionService>();
        Guid orgId = session.OrganizationId;

        IReadOnlyList<Valdarex.Catalog.Entities.Currency> currencies = await sp
            .GetRequiredService<Valdarex.Catalog.Abstractions.ICurrencyRepository>()
            .GetAllAsync(orgId);
        Valdarex.Catalog.Entities.Currency? baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        Valdarex.Catalog.Entities.Currency? foreign = currencies.FirstOrDefault(c => !c.IsBase);
        if (baseCurrency is null || foreign is null)
        {
            return "the copy needs a base and a foreign currency";
        }

        // A foreign unit cost turns into sale currency through the rate TODAY, so
        // the section is only filled when that rate is above zero. Give it one
        // when the copy has none — the guard takes only
        // rates > 0, and a fixture row at 0 must not read as a real rate.
        Valdarex.Catalog.Abstractions.IExchangeRateRepository rates = sp
            .GetRequiredService<Valdarex.Catalog.Abstractions.IExchangeRateRepository>();
        Valdarex.Catalog.Entities.ExchangeRate? current = await rates
            .GetCurrentAsync(orgId, foreign.Id, baseCurrency.Id);
        decimal today = current?.Rate ?? 0m;
        if (today <= 0m)
        {
            today = 450m;
            await rates.SaveAsync(new Valdarex.Catalog.Entities.ExchangeRate
            {
                OrganizationId = orgId,
                CurrencyId = foreign.Id,
                BaseCurrencyId = baseCurrency.Id,
                Rate = today
            });
        }

        // A throwaway lot whose foreign cost was taken at half today's rate, so
        // the reference line has a paid amount to show. Driving the edit through
        // the drawer's own view model proves the wiring on the isolated copy.
        var product = new Valdarex.Catalog.Entities.Product
        {
            OrganizationId = orgId,
            Name = $"Cost-today self-test {Guid.NewGuid():N}"
        };
        await sp.GetRequiredService<Valdarex.Catalog.Abstractions.IProductRepository>().SaveAsync(product);
        await sp.GetRequiredService<Valdarex.Inventory.Abstractions.ILotRepository>().SaveAsync(new Lot
        {
            OrganizationId = orgId,
            ProductId = product.Id,
            Code = $"CT-{Guid.NewGuid():N}",
            CostCurrencyId = foreign.Id,
            FinalUnitCost = 1m,
            AppliedRate = today / 2
        });

        var dialog = sp.GetRequiredService<AdjustPriceDialogViewModel>();
        await dialog.InitializeAsync(product.Id, product.Name);
        SalePriceSectionViewModel section = dialog.Editor.Section;

        if (!section.CostText.Contains(foreign.Code))
        {
            return $"the main cost line does not name {foreign.Code}: '{section.CostText}'";
        }
        if (!section.HasPaidReference)
        {
            return "the reference line with what was paid is missing";
        }

        return null;
    }

    private static Task<string?> SectionOnlyInThePriceDrawerAsync()
    {
        var placements = new (string Name, FrameworkElement View, int Expected)[]
        {
            ("PackageItemFormDialogView", new PackageItemFormDialogView(), 0),
            ("ProductDialogView", new ProductDialogView(), 0),
            // The drawer's edit content
            (nameof(AdjustPriceDialogView), new AdjustPriceDialogView(), 1),
        };

        List<string> failures = new();
        var window = new Window { Content = new StackPanel() };
        try
        {
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();

            foreach ((string name, FrameworkElement view, int expected) in placements)
            {
                var panel = (StackPanel)window.Content;
                panel.Children.Clear();
                panel.Children.Add(view);
                view.UpdateLayout();

                int found = FindDescendants<SalePriceSectionView>(view).Count;
                if (found != expected)
                {
                    failures.Add($"{name} holds {found} SalePriceSectionView, expected {expected}");
                }
                if (name == nameof(PackageItemFormDialogView)
                    && FindNamedElement(view, "AdjustPriceButton") is not Button)
                {
                    failures.Add("the purchase line form has no Ajustar precio button");
                }
            }
        }
        finally
        {
            window.Close();
        }

        return Task.FromResult(failures.Count == 0 ? null : string.Join("; ", failures));
    }

    /// <summary>
    /// With the app in Spanish, the reports page's "Desde" field shows its date
    /// in the day/month/year form.
    /// </summary>
    private static async Task<string?> DatePickerSpanishAsync(IServiceProvider services)
    {
        ILocalizationService? loc = StrExtension.Localization;
        if (loc == null)
        {
            return "no localization service";
        }

        string previous = loc.CurrentLanguage;
        loc.SetLanguage("es");
        try
        {
            using IServiceScope shellScope = services.CreateScope();
            (ShellWindow window, ShellViewModel shell, WinUiNavigationService navigation, ReportsPage page, string? setupFailure)
                = await MountReportsAsync(services, shellScope, false);
            try
            {
                if (setupFailure is not null)
                {
                    return setupFailure;
                }

                var range = (DateRangeFilterBar)page.FindName("Range");
                string expected = page.ViewModel.DateFrom.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                string shown = string.Empty;
                if (!await WaitUntilAsync(() =>
                    {
                        shown = FindAllDescendants<TextBlock>(range)
                            .FirstOrDefault(t => t.Name == "DateText")?.Text ?? string.Empty;
                        return shown == expected;
                    }, 2))
                {
                    return $"the \"Desde\" picker shows \"{shown}\" with the app in Spanish; expected \"{expected}\"";
                }

                return null;
            }
            finally
            {
                CloseShellWindow(window, shell, navigation);
            }
        }
        finally
        {
            loc.SetLanguage(previous);
        }
    }

    /// <summary>
    /// The pending-payments switch's label must start right after the switch's
    /// drawn track, not somewhere past the control's own width.
    /// </summary>
    private static async Task<string?> SalesPendingToggleLabelAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (ShellWindow window, ShellViewModel shell, WinUiNavigationService navigation, ReportsPage page, string? setupFailure)
            = await MountReportsAsync(services, shellScope, false);
        try
        {
            if (setupFailure is not null)
            {
                return setupFailure;
            }

            var toggle = (ToggleSwitch)page.FindName("PendingToggle");
            var toggleLabel = (TextBlock)page.FindName("PendingToggleLabel");
            if (toggle.Visibility != Visibility.Visible)
            {
                return "the pending-payments switch is not visible for a manager";
            }

            page.UpdateLayout();

            // The control grows with its label, so what belongs on the left of the
            // label is its OuterBorder — the drawn track — not the control's width.
            FrameworkElement? track = FindAllDescendants<FrameworkElement>(toggle)
                .FirstOrDefault(e => e.Name == "OuterBorder");
            if (track == null)
            {
                return "the switch has no OuterBorder part";
            }

            double trackRight = BoundsIn(track, page).Right;
            double labelLeft = BoundsIn(toggleLabel, page).Left;
            double gap = labelLeft - trackRight;
            if (gap < 0 || gap > SwitchLabelMaxGap)
            {
                return $"the label starts {gap:0.#} DIP after the track ends (track right {trackRight:0.#}, label left {labelLeft:0.#}; the switch itself is {toggle.ActualWidth:0.#} wide with MinWidth {toggle.MinWidth:0.#}), the limit is {SwitchLabelMaxGap}";
            }

            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>
    /// Runs <paramref name="body"/> with a shift of its own open on the first cash
    /// register (given the shift id and the base currency id), and puts the
    /// copy's shifts back afterwards.
    /// </summary>
    private static async Task<string?> WithOwnOpenShiftAsync(
        IServiceProvider services, Func<Guid, Guid, Task<string?>> body)
    {
        string? copy = DatabaseIsAnIsolatedCopy(services);
        if (copy is not null)
        {
            return copy;
        }

        RestoreSessionIfNeeded(services);
        List<OpenShiftSnapshot> before = await CloseEveryOpenShiftAsync(services);
        ISessionService session = services.GetRequiredService<ISessionService>();
        try
        {
            Guid currencyId;
            Guid shiftId;
            using (IServiceScope scope = services.CreateScope())
            {
                IReadOnlyList<CashRegister> registers = await scope.ServiceProvider
                    .GetRequiredService<ICashRegisterRepository>()
                    .GetAllAsync(session.OrganizationId);
                Valdarex.Catalog.Entities.Currency? baseCurrency = await scope.ServiceProvider
                    .GetRequiredService<Valdarex.Catalog.Abstractions.ICurrencyRepository>()
                    .GetBaseAsync(session.OrganizationId);
                if (registers.Count == 0 || baseCurrency is null)
                {
                    return "the copy has no cash register or base currency";
                }

                currencyId = baseCurrency.Id;
                IShiftService shifts = scope.ServiceProvider.GetRequiredService<IShiftService>();
                var shift = await shifts.OpenAsync(
                    session.OrganizationId,
                    registers[0].Id,
                    session.UserId,
                    [new ShiftCashCount { CurrencyId = currencyId, InitialAmount = 10m }]);
                shiftId = shift.Id;
            }

            return await body(shiftId, currencyId);
        }
        finally
        {
            await RestoreShiftsAsync(services, before);
        }
    }
}
