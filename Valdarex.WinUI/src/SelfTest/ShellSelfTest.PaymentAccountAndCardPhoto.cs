/*
 * Two self-test checks, each returning null on success or a sentence naming the first thing that
 * went wrong. The first mounts the Nomencladores page through MountNomenclatorsAsync and drives
 * the accounts tab's add command. It watches the drawer open, checks that an empty form is refused
 * and a filled one accepted, then looks for the new account in the list and the repository. Its
 * finally block deletes every account carrying the run's alias. The second puts a solid red
 * 400x100 bitmap into a ProductCard in an off-screen window, renders it, saves a PNG and samples
 * three pixels down the middle column.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows.Input;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.WinUI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MediaImaging = Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Adds a payment account through the accounts tab of the Nomencladores page: the
    /// drawer opens, an empty form is refused, a filled one closes the drawer, and the
    /// account shows up both in the list and in the repository. The account is removed
    /// again afterwards.
    /// </summary>
    internal static async Task<string?> CheckPaymentAccountAddAsync(IServiceProvider services)
    {
        // The mount is declared with using before the try, so the finally block below still runs
        // against the live scope and its repository, and the mount is disposed only afterwards.
        using var mount = await MountNomenclatorsAsync(services);
        var accounts = mount.Scope.ServiceProvider.GetRequiredService<IPaymentAccountRepository>();
        var organizationId = mount.Scope.ServiceProvider.GetRequiredService<ISessionService>().OrganizationId;
        // The GUID in N format makes the alias unique per run, so the list and repository lookups
        // cannot match an account left by an earlier run, and cleanup deletes only this run's
        // rows.
        var alias = $"E38 account {Guid.NewGuid():N}";
        try
        {
            if (mount.Page?.ViewModel is null)
                return "the Nomencladores page did not mount";

            mount.Page.ViewModel.SetTabCommand.Execute("payment-accounts");
            if (mount.Page.ViewModel.CurrentTabViewModel is not PaymentAccountsViewModel vm)
                return "the accounts tab has no PaymentAccountsViewModel";

            // The tab's view model loads asynchronously, so driving its commands before
            // IsInitialized could act on an empty list.
            if (!await WaitUntilAsync(() => vm.IsInitialized, 2))
                return "PaymentAccountsViewModel never initialised";

            // The task is deliberately not awaited: it stays pending while the drawer is open, and
            // its completion is used below as the signal that the drawer has closed.
            var task = vm.AddCommand.ExecuteAsync(null);
            // Waiting on either condition means a command that ends at once, for example by
            // throwing, is reported right away instead of after the full wait.
            if (!await WaitUntilAsync(() => mount.Shell.DrawerStack.Count > 0 || task.IsCompleted, 2))
                return "Nueva cuenta neither opened a drawer nor completed";
            if (task.IsFaulted)
                return "Nueva cuenta threw " + task.Exception!.GetBaseException().Message;

            var drawers = mount.Shell.DrawerStack;
            // The drawer stack grows at the end, so the last element is the drawer just opened.
            if (drawers.Count == 0 || drawers[drawers.Count - 1].ViewModel is not PaymentAccountDialogViewModel dialog)
                return "the top drawer is not a PaymentAccountDialogViewModel";

            ((ICommand)dialog.ConfirmCommand).Execute(null);
            // A refusal has to show two things: an error message on the dialog, and the add task
            // still pending because the drawer stayed open.
            if (string.IsNullOrEmpty(dialog.ErrorMessage) || task.IsCompleted)
                return "an empty account form was accepted";

            // Only the alias and the account number are filled; with these two the same Confirm is
            // expected to save and close the drawer.
            dialog.Alias = alias;
            dialog.AccountNumber = "0000 0000 0000 0000";
            ((ICommand)dialog.ConfirmCommand).Execute(null);
            if (!await WaitUntilAsync(() => task.IsCompleted, 2))
                return "the drawer did not close after a valid Confirm";
            if (task.IsFaulted)
                return "saving threw " + task.Exception!.GetBaseException().Message;

            // The view model's list is checked first, then the repository with the same query the
            // cleanup uses, so a row shown but never stored is caught separately.
            if (!vm.Accounts.Any(row => row.Account.Alias == alias))
                return "the saved account is not in the list";

            var saved = await accounts.GetAllAsync(organizationId, true);
            if (!saved.Any(account => account.Alias == alias))
                return "the account never reached the repository";

            return null;
        }
        finally
        {
            // This runs on every path, including early returns and exceptions; if the save never
            // happened, the filter matches nothing and nothing is deleted.
            var leftovers = await accounts.GetAllAsync(organizationId, true);
            foreach (var leftover in leftovers.Where(account => account.Alias == alias))
                await accounts.DeleteAsync(leftover.Id);
            // Closing any drawer still open leaves the shell's stack empty for the checks that
            // follow.
            await CloseAllDrawersAsync(mount.Shell);
        }
    }

    /// <summary>
    /// Renders a product tile holding a photo far wider than its band and checks that the
    /// photo is fitted: the middle of the band shows the picture, while the band's top and
    /// bottom do not. The rendering is saved as a PNG for inspection.
    /// </summary>
    internal static async Task<string?> CheckProductCardPhotoFitsAsync()
    {
        // At 400x100 the photo is four times wider than tall, so fitting it into the tile's band
        // must leave empty space above and below it.
        var photo = new MediaImaging.WriteableBitmap(400, 100);
        // Four bytes per pixel in blue, green, red, alpha order, so 0, 0, 255, 255 is an opaque
        // pure red.
        var pixels = new byte[400 * 100 * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = 0;
            pixels[i + 1] = 0;
            pixels[i + 2] = 255;
            pixels[i + 3] = 255;
        }
        // CopyTo writes the array into the bitmap's pixel buffer; Invalidate is needed before the
        // image shows the new pixels.
        pixels.CopyTo(0, photo.PixelBuffer, 0, pixels.Length);
        photo.Invalidate();

        // The host Grid has exactly the card's size, so rendering the host captures the card and
        // nothing else.
        var card = new ProductCard { Width = 190, Height = 242, ProductName = "Foto ancha", Photo = photo };
        var host = new Grid { Width = 190, Height = 242 };
        host.Children.Add(card);
        var window = new Window { Content = host };
        try
        {
            // The window sits far off-screen and is larger than the host, so the card is laid out
            // at its own 190x242 size without appearing on the display.
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.AppWindow.Resize(new SizeInt32(400, 400));
            window.Activate();
            // A fixed pause gives layout and image loading time to finish; nothing is polled here.
            await Task.Delay(800);

            var bitmap = new MediaImaging.RenderTargetBitmap();
            // The rendering is in physical pixels, so width is read from the bitmap instead of
            // assuming 190, and the sampled rows are pixel rows.
            await bitmap.RenderAsync(host);
            var buffer = await bitmap.GetPixelsAsync();
            int width = bitmap.PixelWidth;
            // The pixels are copied into a managed array so they can be written to the PNG and
            // indexed by PixelAt.
            var data = new byte[(int)buffer.Length];
            using (var reader = DataReader.FromBuffer(buffer))
                reader.ReadBytes(data);

            // VALDAREX_SELFTEST_SHOTS picks the folder for the screenshot; without it, the system
            // temp folder is used.
            var folder = Environment.GetEnvironmentVariable("VALDAREX_SELFTEST_SHOTS") ?? Path.GetTempPath();
            Directory.CreateDirectory(folder);
            var shot = Path.Combine(folder, "pos-tile-photo.png");
            using (var file = File.Create(shot))
            using (var stream = file.AsRandomAccessStream())
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                // The data is written as premultiplied BGRA8, the layout the rendered buffer's
                // pixels are read in.
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    (uint)width, (uint)bitmap.PixelHeight, 96, 96, data);
                await encoder.FlushAsync();
            }

            (byte Blue, byte Green, byte Red) PixelAt(int x, int y)
            {
                // Rows are read as width times four bytes with no padding; with width 190, the
                // pixel (95, 66) starts at (66 * 190 + 95) * 4 = 50540.
                int offset = (y * width + x) * 4;
                return (data[offset], data[offset + 1], data[offset + 2]);
            }

            // The thresholds accept near-red pixels, allowing for blending at edges, while
            // rejecting the card's other colours.
            static bool IsPicture((byte Blue, byte Green, byte Red) pixel)
                => pixel.Red > 200 && pixel.Green < 60 && pixel.Blue < 60;

            // Row 66 must show the photo, while rows 20 and 112 must not; a photo stretched or
            // cropped to fill the band's height would turn those outer rows red too.
            if (!IsPicture(PixelAt(width / 2, 66)))
                return "the middle of the photo band is not the picture (see " + shot + ")";
            if (IsPicture(PixelAt(width / 2, 20)))
                return "the picture fills the band's top: it is cropped, not fitted (see " + shot + ")";
            if (IsPicture(PixelAt(width / 2, 112)))
                return "the picture fills the band's bottom: it is cropped, not fitted (see " + shot + ")";

            return null;
        }
        finally
        {
            // The window is closed on every path, including early failure returns.
            window.Close();
        }
    }
}
