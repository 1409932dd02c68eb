using System.Linq;
using System.IO;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Services.Files;
using Valdarex.WinUI.Services.Images;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using ZXing;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private static async Task<string?> GalleryBuildsEveryControlAsync(IServiceProvider services)
    {
        var window = new GalleryWindow(
            services.GetRequiredService<WinUiThemeService>(),
            services.GetRequiredService<WinUiDensityService>(),
            services.GetRequiredService<IQrCodeService>(),
            services.GetRequiredService<IEnumerable<IPaymentQrPayloadBuilder>>());
        try
        {
            // Pushed far off-screen: the real window parented and its control templates counted.
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.Activate();
            if (!await WaitUntilAsync(() => ((FrameworkElement)window.Content).XamlRoot is not null, seconds: 2))
                return "the gallery window never laid out";

            var found = new HashSet<Type>();
            CountTemplated(window.Content, found);
            var missing = GalleryControlTypes
                .Where(type => !found.Contains(type))
                .Select(type => type.Name)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();
            return missing.Count == 0
                ? null
                : "these controls are in GalleryWindow but never reached the visual tree with a template "
                + "applied — a detached-control regression, or a demo that never got parented: "
                + string.Join(", ", missing);
        }
        finally
        {
            window.Close();
        }
    }

    private static void CountTemplated(DependencyObject node, HashSet<Type> found)
    {
        var type = node.GetType();
        if (Array.IndexOf(GalleryControlTypes, type) >= 0 && VisualTreeHelper.GetChildrenCount(node) > 0)
            found.Add(type);

        int children = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < children; i++)
            CountTemplated(VisualTreeHelper.GetChild(node, i), found);
    }

    // The file & image surfaces. Done manually because they need real, decodable bytes and a real UI
    // thread.
    private static async Task AddImagesFilesQrChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("image.encoder-honours-the-contract",
            () => ImageEncoderHonoursTheContractAsync(services));
        await checkAsync("image.decode-gives-an-image-source",
            () => ImageDecodeGivesAnImageSourceAsync(services));
        await checkAsync("image.photo-is-a-thumbnail-and-loads-in-the-edit-form",
            () => PhotoIsAThumbnailAndLoadsInTheEditFormAsync(services));
        await checkAsync("image.recycled-photo-never-leaks-to-a-product-without-one",
            () => ProductPhoto_RecycledAsync_Async(services));
        await checkAsync("image.choose-photo-is-enabled-and-capture-is-not",
            ChoosePhotoIsEnabledAndCaptureIsNotAsync);
        await checkAsync("picker.registered-picker-is-real-and-translates-filters",
            () => RegisteredPickerIsRealAndTranslatesFiltersAsync(services));
        await checkAsync("qr.real-payload-draws-a-scannable-image-and-an-impossible-one-is-null",
            () => QrRealPayloadDrawsAScannableImageAsync(services));
    }

    private static string? DescribeSize(string what, byte[] bytes, int expectedWidth, int expectedHeight)
    {
        if (bytes.Length < 3 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            return what + " is not a JPEG (no FFD8 marker)";
        if (WinRtImageCodec.ReadSize(bytes) is not (int width, int height))
            return what + " does not decode";
        if (Math.Abs(width - expectedWidth) > 1 || Math.Abs(height - expectedHeight) > 1)
            return $"{what} is {width}x{height}, expected {expectedWidth}x{expectedHeight}";
        return null;
    }

    /// <summary>The two sizes and the resize + contain rule, checked through the seam the save uses.</summary>
    private static async Task<string?> ImageEncoderHonoursTheContractAsync(IServiceProvider services)
    {
        var encoder = services.GetRequiredService<IProductImageEncoder>();
        if (encoder is not WinUiProductImageEncoder)
            return "IProductImageEncoder resolves to " + encoder.GetType().Name + ", not the real WinUiProductImageEncoder";

        if (encoder.FullSize != 512 || encoder.ThumbnailSize != 256)
            return $"sizes are {encoder.FullSize}/{encoder.ThumbnailSize}; the contract (and WPF) is 512/256";

        // A 3:2 landscape photo → contains into 512x341; the thumbnail into the 256 square at 3:2.
        var wide = await MakePictureAsync(1200, 800, BitmapEncoder.PngEncoderId);
        var wideHandled = encoder.Prepare(new MemoryStream(wide));
        if (wideHandled is null)
            return "a 1200x800 PNG did not prepare";
        if (DescribeSize("full", wideHandled.Bytes, 512, 341) is { } wideFull)
            return wideFull;
        if (DescribeSize("thumbnail", wideHandled.Thumbnail, 256, 171) is { } wideThumb)
            return wideThumb;

        // A picture already smaller than the full size is NEVER enlarged — the resize never upscales.
        var small = await MakePictureAsync(100, 50, BitmapEncoder.PngEncoderId);
        var smallHandled = encoder.Prepare(new MemoryStream(small));
        if (smallHandled is null)
            return "a 100x50 PNG did not prepare";
        if (DescribeSize("small full", smallHandled.Bytes, 100, 50) is { } smallFull)
            return smallFull;

        // EXIF orientation 6 is a 90 degree turn: the 600x300 picture must come out upright, contained
        // into 256x512.
        var rotated = await MakePictureAsync(600, 300, BitmapEncoder.JpegEncoderId, exifOrientation: 6);
        var rotatedHandled = encoder.Prepare(new MemoryStream(rotated));
        if (rotatedHandled is null)
            return "a JPEG tagged with EXIF orientation 6 did not prepare";
        if (DescribeSize("rotated full", rotatedHandled.Bytes, 256, 512) is { } rotatedFull)
            return rotatedFull;

        // Garbage is not an image, and the seam says so with null rather than an exception.
        if (encoder.Prepare(new MemoryStream([1, 2, 3, 4, 5, 6, 7, 8])) is not null)
            return "garbage bytes prepared into an image instead of null";
        return null;
    }

    /// <summary>
    /// The decode seam: a real picture decodes to an ImageSource at its full size and at the tile
    /// width, while missing, empty or garbage bytes decode to null.
    /// </summary>
    private static async Task<string?> ImageDecodeGivesAnImageSourceAsync(IServiceProvider services)
    {
        var encoder = services.GetRequiredService<IProductImageEncoder>();

        // A picture big enough to matter; decoded back out, it must be the FULL size.
        var picture = await MakePictureAsync(800, 400, BitmapEncoder.JpegEncoderId);
        if (encoder.Decode(picture, 0) is not ImageSource full)
            return "Decode(bytes) is not an ImageSource";
        if (encoder.PixelWidthOf(full) != 800)
            return $"PixelWidthOf(full) is {encoder.PixelWidthOf(full)}, expected 800";

        // The same picture, asked for the tile: a 256-wide source is what the price grid holds.
        if (encoder.Decode(picture, encoder.ThumbnailSize) is not ImageSource tile)
            return "Decode(bytes, 256) is not an ImageSource";
        if (encoder.PixelWidthOf(tile) != 256)
            return $"PixelWidthOf(tile) is {encoder.PixelWidthOf(tile)}, expected 256";

        // Nothing there is null, not a throw.
        if (encoder.Decode((byte[]?)null, 0) is not null || encoder.Decode([], 0) is not null)
            return "null/empty bytes decoded into something instead of null";
        if (encoder.Decode([9, 9, 9, 9, 9, 9, 9, 9], 0) is not null)
            return "garbage bytes decoded into an image instead of null";

        // A decoded ImageSource prepares back into the full size.
        var back = encoder.Prepare(full);
        if (DescribeSize("re-prepared full", back.Bytes, 512, 256) is { } backFull)
            return backFull;

        // The decode also runs off the UI thread.
        var offThread = await Task.Run(() => encoder.Decode(picture, encoder.ThumbnailSize));
        return offThread is ImageSource
            ? null
            : "Decode from a background thread did not hand back an ImageSource";
    }

    /// <summary>
    /// A stored photo reaches the real products page as the row's thumbnail, and editing that row opens
    /// the product form with the photo previewed and nothing left unsaved.
    /// </summary>
    private static async Task<string?> PhotoIsAThumbnailAndLoadsInTheEditFormAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var session = services.GetRequiredService<ISessionService>();
        var encoder = services.GetRequiredService<IProductImageEncoder>();
        var cache = services.GetRequiredService<IProductImageCache>();

        // One real, decodable photo on a product the copy really holds; the page below reads it through
        // the SAME cache the list and the form use, so the bytes are real end to end.
        Product product;
        using (var scope = services.CreateScope())
        {
            var products = await scope.ServiceProvider.GetRequiredService<IProductRepository>()
                .SearchAsync(session.OrganizationId, string.Empty, null, false);
            if (products.Count == 0)
                throw new InvalidOperationException("the copy has no product to attach a photo to");
            product = products[0];

            var picture = await MakePictureAsync(900, 600, BitmapEncoder.PngEncoderId);
            var handled = encoder.Prepare(new MemoryStream(picture))
                ?? throw new InvalidOperationException("the test picture did not prepare");
            await scope.ServiceProvider.GetRequiredService<IProductImageRepository>().SaveAsync(new ProductImage
            {
                OrganizationId = session.OrganizationId,
                ProductId = product.Id,
                Bytes = handled.Bytes,
                ThumbnailBytes = handled.Thumbnail,
            });
        }
        cache.Invalidate(product.Id);

        using var shellScope = services.CreateScope();
        var (window, page, shell, navigation, notFound) = await MountRealProductsPageAsync(services, shellScope);
        try
        {
            if (notFound is not null) return notFound;

            var row = page.ViewModel.Products.FirstOrDefault(r => r.Product.Id == product.Id);
            if (row is null)
                return "the product that was given a photo (" + product.Name + ") is not on the page's rows";

            // The row binds the thumbnail.
            if (row.Thumbnail is not ImageSource)
                return "the row's Thumbnail is " + (row.Thumbnail?.ToString() ?? "null")
                    + " for a product with a stored photo — the list would still show no photo";

            var editing = page.ViewModel.EditProductCommand.ExecuteAsync(row);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || editing.IsCompleted, seconds: 2))
                return "EditProductCommand neither opened a drawer nor completed";
            if (editing.IsFaulted)
                return "EditProductCommand threw " + editing.Exception!.GetBaseException().Message;
            if (shell.DrawerStack.Count == 0)
                return "EditProductCommand opened no drawer";

            var form = shell.DrawerStack[^1].ViewModel as ProductDialogViewModel;
            if (form is null)
                return "the top drawer is not the product form";

            // The full picture loads for the preview, and loading it leaves the form clean.
            if (form.ImagePreview is not ImageSource)
                return "the product form opened with no photo preview although the product has a stored photo";
            if (form.HasUnsavedChanges)
                return "loading the stored photo left the form dirty (it must be the clean baseline)";
            return null;
        }
        finally
        {
            if (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// <summary>
    /// The photo picker: choosing a photo is enabled, and taking one is disabled when capture is off.
    /// </summary>
    private static async Task<string?> ChoosePhotoIsEnabledAndCaptureIsNotAsync()
    {
        var picker = new ProductImagePicker
        {
            ChooseCommand = new RelayCommand(() => { }),
            CaptureCommand = new RelayCommand(() => { }),
            IsCaptureEnabled = false,
            CaptureDisabledReason = "no camera",
        };
        var window = new Microsoft.UI.Xaml.Window { Content = picker };
        try
        {
            window.AppWindow.Move(new global::Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            if (!await WaitUntilAsync(() => picker.XamlRoot is not null && VisualTreeHelper.GetChildrenCount(picker) > 0, seconds: 2))
                return "the picker never laid out — no template, so the buttons would not exist to inspect";

            var buttons = FindDescendants<Button>(picker);
            if (buttons.Count < 2)
                return $"expected Elegir/Tomar foto buttons, found {buttons.Count} button(s)";
            if (!buttons[0].IsEnabled)
                return "\"Elegir foto\" is disabled; it needs only the file picker and the codec, which exist";
            if (buttons[1].IsEnabled)
                return "\"Tomar foto\" is enabled but this host has no camera";
            return null;
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// The registered file picker is the real WinUI one, and the shared filters translate into the
    /// picker's form. No dialog is opened.
    /// </summary>
    private static Task<string?> RegisteredPickerIsRealAndTranslatesFiltersAsync(IServiceProvider services)
    {
        var picker = services.GetRequiredService<IFilePicker>();
        if (picker is not WinUiFilePicker)
            return Task.FromResult<string?>("IFilePicker resolves to " + picker.GetType().Name + ", not the real WinUiFilePicker");

        var localization = services.GetRequiredService<ILocalizationService>();

        // The photo filter translates to the wildcard.
        var picture = FileFilter.ForOpen(localization.Get("Str_Products_PhotoFileFilter"));
        if (picture.Count != 1 || picture[0] != "*")
            return Task.FromResult<string?>("the photo filter translated to [" + string.Join(",", picture) + "], expected the wildcard");

        // The backup filter keeps its one extension.
        var backup = FileFilter.ForOpen(localization.Get("Str_Backup_FileFilter"));
        if (!backup.SequenceEqual([".db"]))
            return Task.FromResult<string?>("the backup filter translated to [" + string.Join(",", backup) + "], expected [.db]");

        var chosen = FileFilter.ForSave(localization.Get("Str_Diagnostics_FileFilter"), "diagnostico.zip");
        if (chosen.Count != 1 || !chosen[0].Extensions.SequenceEqual([".zip"]))
            return Task.FromResult<string?>("the diagnostics save filter did not translate to a single .zip choice");

        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// The payment QR: the registered renderer draws a real WinUI picture of a real payload, and the
    /// same encoding, decoded back with a scanner-equivalent reader, must be the payload.
    /// </summary>
    private static Task<string?> QrRealPayloadDrawsAScannableImageAsync(IServiceProvider services)
    {
        var qr = services.GetRequiredService<IQrCodeService>();
        if (qr is not WinUiQrCodeService)
            return Task.FromResult<string?>("IQrCodeService resolves to " + qr.GetType().Name + ", not the real WinUiQrCodeService");

        var builder = services.GetServices<IPaymentQrPayloadBuilder>()
            .First(b => b.Kind == POS.Enums.PaymentAccountKind.Transfer);
        var account = new PaymentAccount
        {
            Id = Guid.NewGuid(),
            Alias = "BANDEC CUP",
            CurrencyId = Guid.NewGuid(),
            IsDefault = true,
            AccountNumber = "9204 5678 1234",
            NotifyPhone = "5399 1234",
        };
        var payload = builder.Build(new PaymentQrRequest(account, 250m, "CUP", "VALDAREX-V000007"));

        if (qr.Render(payload, 240) is not WriteableBitmap drawn)
            return Task.FromResult<string?>("Render with a real payload did not return an image");
        if (drawn.PixelWidth < 200 || drawn.PixelHeight < 200)
            return Task.FromResult<string?>($"the QR is {drawn.PixelWidth}x{drawn.PixelHeight}, far below the 240 asked for");

        // The pixels must be THIS payload: the QrBitmap encoding is decoded back and compared.
        var encoded = QrBitmap.Encode(payload, 240);
        if (encoded is null)
            return Task.FromResult<string?>("QrBitmap.Encode returned null for a real payload");

        var decoded = new BarcodeReaderGeneric
        {
            Options = new ZXing.Common.DecodingOptions { PossibleFormats = [BarcodeFormat.QR_CODE] },
        }.Decode(new RGBLuminanceSource(encoded.Bgra, encoded.Width, encoded.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
        if (decoded?.Text != payload)
            return Task.FromResult<string?>("scanning the drawn QR gave \"" + (decoded?.Text ?? "nothing") + "\", expected the payload");

        // An oversized or blank payload gives no image rather than a crash.
        if (qr.Render(new string('A', 20000), 240) is not null)
            return Task.FromResult<string?>("a payload far too long for one QR still produced an image");
        if (qr.Render("   ", 240) is not null)
            return Task.FromResult<string?>("a blank payload produced an image");

        return Task.FromResult<string?>(null);
    }
}
