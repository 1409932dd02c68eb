/*
 * Two self-tests that drive real WinUI windows and return null on success or a message naming what
 * went wrong. The first opens checkout through the shell, adds a foreign-currency cash line and
 * stacks the exchange-rates drawer over it. It then saves a new rate through the repository and
 * closes the drawer, expecting the open checkout's row to take the new rate. The second realizes a
 * virtualized ItemsRepeater of ProductPhoto cards, scrolls it and swaps its source, checking the
 * photos at each step. With VALDAREX_SELFTEST_SHOTS set, it also writes a PNG of the page.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The exchange-rates drawer stacking over an open checkout, and the checkout's
    /// foreign-currency rows taking the rate when the drawer closes.
    ///
    /// The interesting case: the checkout is already showing, carries a line priced off
    /// the rate being replaced, and the drawer is opened from the shell. If ApplyRates
    /// did not reach a drawer that sits above the checkout, the checkout's math would
    /// keep the old rate.
    /// </summary>
    public static async Task<string?> OpenCheckout_StackDrawerAndRevalue_Async(IServiceProvider services)
    {
        // A non-null result from the rate setup is returned as this test's failure, before any
        // window is opened.
        var prepared = await SeedForeignCurrencyAsync(services);
        if (prepared != null) return prepared;
        // The cart comes from the root provider rather than the scope, so the finally block can
        // clear the same cart that the checkout used.
        var cart = services.GetRequiredService<ICartService>();
        using var scope = services.CreateScope();
        var (window, _, _, checkout, shell, navigation, _, error) = await OpenCheckoutDrawerAsync(services, scope);
        try
        {
            // The setup error is checked inside try so that the finally block still closes the
            // window and clears the cart.
            if (error != null) return error;
            var row = checkout.Composer.AddLine(PaymentLineMethod.Cash);
            var currency = row?.CurrencyOptions.FirstOrDefault(c => c.Code != checkout.Composer.BaseCurrencyCode);
            if (row == null || currency == null)
                return "the checkout has no foreign currency to revalue";
            row.SelectedCurrency = currency;
            // A rate of exactly 1 means the row is priced the same as the base currency, so a
            // revaluation could not be observed.
            if (row.AppliedRate == 1) return "the foreign-currency line has no rate to revalue";

            row.Amount = 10m;
            var rateBefore = row.AppliedRate;
            // The command's task is kept without being awaited: it finishes only when the drawer
            // closes, and it is awaited at the end once the row has been checked.
            var open = shell.OpenExchangeRatesDrawerCommand.ExecuteAsync(null);

            // A depth of 2 means the checkout at the bottom and the rates drawer on top.
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 2)) return
                $"the rates drawer did not stack over the checkout (stack depth {shell.DrawerStack.Count}, " +
                $"top {shell.DrawerStack[^1].ViewModel.GetType().Name})";
            if (shell.DrawerStack[0].ViewModel != checkout)
                return "the checkout is no longer at the bottom of the stack after the rates drawer opened";
            var ratesDrawer = (ExchangeRatesDrawerViewModel)shell.DrawerStack[^1].ViewModel;

            // A rate change the way the drawer would apply it: through the repository,
            // then ratesApplied / ApplyRates when the drawer closes.
            var newRate = rateBefore + 7;
            var session = services.GetRequiredService<ISessionService>();
            // The repository runs in its own short-lived scope, which is disposed before the
            // drawer is closed.
            using (var repoScope = services.CreateScope())
            {
                var rates = repoScope.ServiceProvider.GetRequiredService<IExchangeRateRepository>();
                var baseCurrency = await repoScope.ServiceProvider.GetRequiredService<ICurrencyRepository>()
                    .GetBaseAsync(session.OrganizationId);
                if (baseCurrency == null) return "the database has no base currency";
                await rates.SaveAsync(new ExchangeRate
                {
                    OrganizationId = session.OrganizationId,
                    CurrencyId = row.CurrencyId,
                    BaseCurrencyId = baseCurrency.Id,
                    Rate = newRate
                });
            }

            // Closing the drawer is the step expected to push the saved rate into the open
            // checkout.
            ratesDrawer.CancelCommand.Execute(null);

            // For example, with a rate of 120 the row must reach 127; the message includes the
            // command task's status and exception for diagnosis.
            if (!await WaitUntilAsync(() => row.AppliedRate == newRate))
                return $"(rates task: {open.Status} {open.Exception?.GetBaseException().Message}) applying the new rate left the checkout's row at " +
                       $"{row.AppliedRate} (expected {newRate}; it was {rateBefore}) - ApplyRates never reached the open checkout";
            if (row.Amount != 10m) return "revaluing changed the amount the cashier had typed";
            // Continuing that example, 10 units at 127 must give a base amount of 1270.
            if (row.BaseAmount != 10m * newRate) return $"the row's base amount is {row.BaseAmount}, expected {10m * newRate}";

            await open;
            if (shell.DrawerStack.Count != 1 || shell.DrawerStack[0].ViewModel != checkout)
                return "closing the rates drawer did not leave the checkout alone on the stack";

            return null;
        }
        finally
        {
            // At most four close commands are issued, so a stack that refuses to empty cannot loop
            // forever.
            for (var i = 0; i < 4 && shell.DrawerStack.Count > 0; i++)
                shell.CloseDrawerCommand.Execute(null);
            navigation.ClearFrame();
            window.Close();
            cart.Clear();
        }
    }

    /// <summary>
    /// The ProductPhoto recycling self-test.
    ///
    /// ItemsRepeater virtualizes like a bound ListView: items scrolled out of view are
    /// recycled into a new container and handed a new photo. This one builds its own
    /// listing, scrolls through it and swaps its source, and fails if any card's photo
    /// is not the one for its own product.
    /// </summary>
    public static async Task<string?> ProductPhoto_RecycledAsync_Async(IServiceProvider services)
    {
        var encoder = services.GetRequiredService<IProductImageEncoder>();
        var picture = await MakePictureAsync(64, 64, BitmapEncoder.JpegEncoderId);
        // Only indexes whose remainder mod 17 is 3 or 5 get a path; all others are null. Paths(80,
        // 0) therefore yields paths at 3, 5, 20, 22, 37, 39, 54, 56, 71 and 73. Paths(40, 1)
        // covers indexes 40 to 79, so only 54, 56, 71 and 73 get paths.
        IEnumerable<string?> Paths(int count, int pass) =>
            Enumerable.Range(pass * count, count).Select<int, string?>(i => (i % 17) switch
            {
                3 => $"/photos/{Guid.NewGuid():N}.jpg?page={i % 5}",
                5 => $"/photos/{Guid.NewGuid():N}.jpg?page={i % 5}",
                _ => null
            });

        // {Binding} is the repeater's own item, so the paths are what the cards bind
        // through.
        var repeater = new ItemsRepeater
        {
            Layout = new StackLayout(),
            ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:c='using:Valdarex.WinUI.Controls'>" +
                "<c:ProductPhoto Width='120' Height='60' Source='{Binding}' /></DataTemplate>"),
            ItemsSource = Paths(80, 0)
        };
        // At 60 pixels per card, a 300-pixel viewport shows about five items, so most of the 80
        // cards must be recycled while scrolling.
        var scroller = new ScrollViewer { Content = repeater, Height = 300, Width = 200 };
        var card = new ProductCard
        {
            ProductName = "Sin foto", CategoryName = "Bebidas", Price = 120m,
            CurrencyCode = "CUP", Width = 180, Height = 232
        };
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 16,
            Background = (Brush)Application.Current.Resources["AppBackgroundBrush"]
        };
        panel.Children.Add(scroller);
        panel.Children.Add(card);

        var window = new Microsoft.UI.Xaml.Window { Content = panel };
        try
        {
            // The window is placed far outside the usual screen area but is still activated, so
            // layout and rendering run normally.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.AppWindow.Resize(new Windows.Graphics.SizeInt32(500, 400));
            window.Activate();

            // The test waits until the first container holds a realized ProductPhoto; before that
            // there would be nothing to check.
            if (!await WaitUntilAsync(() => repeater.ItemsSource != null &&
                    repeater is { IsLoaded: true } &&
                    repeater.TryGetElement(0) is { } first && FindDescendant<ProductPhoto>(first) != null))
                return "the list never realized a ProductPhoto";
            // A non-null message from MisreportedSmall ends the test with that message; the label
            // names the phase that failed.
            if (MisreportedSmall(repeater, "initial") is { } shape) return shape;

            // scroll far enough that half the containers come back as different cards
            for (var y = 0; y <= 2400; y += 130)
            {
                // Passing true disables the scroll animation, so the view jumps straight to the
                // offset. The loop covers 0 to 2340 in steps of 130.
                scroller.ChangeView(null, y, null, true);
                await Task.Delay(60);
                // The delay lets the repeater react, and UpdateLayout forces the pending measure
                // and arrange before the containers are inspected.
                scroller.UpdateLayout();
                if (MisreportedSmall(repeater, "scroll " + y) is { } shape2) return shape2;
            }

            // and a filter that puts different photos on every container
            repeater.ItemsSource = Paths(40, 1);
            await Task.Delay(150);
            scroller.UpdateLayout();
            if (MisreportedSmall(repeater, "filtered") is { } shape3) return shape3;

            // With VALDAREX_SELFTEST_SHOTS set, the page is saved as a screenshot.
            var screenshots = Environment.GetEnvironmentVariable("VALDAREX_SELFTEST_SHOTS");
            // Without the variable, or when it is empty, no file is written and the test result is
            // unaffected.
            if (!string.IsNullOrEmpty(screenshots))
            {
                var rtb = new RenderTargetBitmap();
                await rtb.RenderAsync(panel);
                // The pixels are premultiplied BGRA8, which is why the PNG encoder below is given
                // exactly that format and alpha mode.
                var rendered = await rtb.GetPixelsAsync();
                Directory.CreateDirectory(screenshots);
                // File.Create overwrites any earlier screenshot with the same name.
                using var file = File.Create(Path.Combine(screenshots, "product-photo-placeholder.png"));
                using var file2 = file.AsRandomAccessStream();
                var encoder2 = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, file2);
                encoder2.SetPixelData(BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied, (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96,
                    rendered.ToArray());
                await encoder2.FlushAsync();
            }

            return null;
        }
        finally
        {
            // The window is closed on every return path, including each early failure.
            window.Close();
        }
    }
}
