/*
 * Runs self-test checks for the camera flows, the product catalog and the vertical centring of
 * form fields, each returning null on success or a sentence that names the failure. The
 * Add…ChecksAsync methods hand each named check to a runner supplied by the caller, one after
 * another. Camera checks swap the real camera for a FakeScanner through DialogsWith, then drive it
 * by emitting codes or frames while they watch the shell's drawer stack, the pending dialog task
 * and the scanner's dispose count. Catalog checks first restore a stored session, because what
 * they load depends on the signed-in organization. The centring check mounts controls in an
 * off-screen window and passes the panel to ScanForUnlabelledFields, which records its readings in
 * a CenteringReport.
 */
using System.Text;
using Valdarex.Catalog.Entities;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Services;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Movements;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Prepares three synthetic frames and checks the output against size bounds through
    /// DescribeSize, which returns a failure text or null. The last call runs Prepare on a
    /// thread-pool thread to show that encoding does not need the UI thread.
    /// </summary>
    private static async Task<string?> CameraEncoderPreparesTheEmittedFrameAsync(IServiceProvider services)
    {
        var encoder = services.GetRequiredService<IProductImageEncoder>();

        // Big: the encoder's full path — 800×600 down to ≤ 512×384, thumbnail ≤ 256×192.
        var big = encoder.Prepare(MakeCameraFrame(800, 600));
        // The pattern binds the message only when DescribeSize returns a string, so a null result
        // falls through to the next check.
        if (DescribeSize("camera full", big.Bytes, 512, 384) is string fail) return fail;
        if (DescribeSize("camera thumbnail", big.Thumbnail, 256, 192) is string thumbFail) return thumbFail;

        // Small: already within the bound, so encoded as is and never enlarged.
        var small = encoder.Prepare(MakeCameraFrame(320, 240));
        if (DescribeSize("camera small", small.Bytes, 320, 240) is string smallFail) return smallFail;

        // Off the UI thread.
        var bitmap = MakeCameraFrame(640, 480);
        // The frame is built before Task.Run, so only Prepare itself runs on the pool thread.
        var offThread = await Task.Run(() => encoder.Prepare(bitmap));
        return DescribeSize("camera off-thread", offThread.Bytes, 512, 384);
    }

    /// <summary>
    /// Checks that a code emitted by a working scanner comes back as the dialog's result and that
    /// the dialog disposes the scan session exactly once.
    /// </summary>
    private static Task<string?> CameraScanDrawerDeliversTheCodeAsync(IServiceProvider services)
    {
        return WithShellAsync(services, async shell =>
        {
            const string ean = "4006381333931";
            var scanner = new FakeScanner(true);
            var dialogs = DialogsWith(services, scanner);

            // Not awaited here, because the dialog completes only after a code arrives: the check
            // must first see the drawer open and only then emit.
            var pending = dialogs.ShowBarcodeScanDialogAsync();
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0, 2))
                return "the scan drawer did not open";
            scanner.EmitCode(ean);
            // Reads the result by blocking instead of awaiting, which relies on EmitCode having
            // already completed the dialog.
            var read = pending.GetAwaiter().GetResult();
            if (read != ean) return $"the dialog returned \"{read}\", expected {ean}";
            // Exactly one dispose is required: zero would leave the camera held, and two would
            // mean the session was released twice.
            if (scanner.DisposeCount != 1) return "the dialog did not dispose the session";
            return null;
        });
    }

    /// <summary>
    /// A FakeScanner built with false refuses to start, which stands for a machine with no camera.
    /// Both dialogs must still open, show the localized error and close with null on Cancel.
    /// </summary>
    private static Task<string?> CameraWithoutACameraAsync(IServiceProvider services)
    {
        return WithShellAsync(services, async shell =>
        {
            var loc = services.GetRequiredService<ILocalizationService>();

            // Scan: the drawer opens, shows the clear message, and its Cancel closes it with
            // null. Nothing here throws — a scanner that refuses to start is not a failure.
            var scanner = new FakeScanner(false);
            var dialogs = DialogsWith(services, scanner);
            var pending = dialogs.ShowBarcodeScanDialogAsync();

            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0, 2))
                return "the scan drawer did not open without a camera";
            var drawer = shell.DrawerStack;
            // [^1] is the newest drawer, the one this dialog pushed; the direct cast throws if a
            // different view model sits on top.
            var vm = (BarcodeScanDialogViewModel)drawer[^1].ViewModel;
            // HasError is polled rather than read at once, because it may be set only after the
            // failed start attempt finishes.
            if (!await WaitUntilAsync(() => vm.HasError, 2))
                return "no camera: the scan dialog shows no error";
            // Comparing against the localized resource keeps the check independent of the UI
            // language.
            if (vm.ErrorMessage != loc.Get("Str_Products_NoCameraFound"))
                return $"no camera: the scan dialog says \"{vm.ErrorMessage}\", not the localized message";
            vm.CancelCommand.Execute(null);
            // The || short-circuits, so pending is awaited only after it has completed and cannot
            // hang the check; its result must be null.
            if (!await WaitUntilAsync(() => pending.IsCompleted, 2) || await pending != null)
                return "no camera: Cancel did not close the scan drawer with null";
            if (scanner.DisposeCount != 1) return "no camera: the scan session was not disposed";

            // Photo: the same, and only Cancel reaches a null result — Capture on a session
            // that never started has no frame to hand back.
            var photoScanner = new FakeScanner(false);
            var photoDialogs = DialogsWith(services, photoScanner);
            var photoPending = photoDialogs.ShowPhotoCaptureDialogAsync();
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0, 2))
                return "the photo drawer did not open without a camera";
            var photoDrawer = shell.DrawerStack;
            var photo = (PhotoCaptureDialogViewModel)photoDrawer[^1].ViewModel;
            if (!await WaitUntilAsync(() => photo.HasError, 2))
                return "no camera: the photo dialog shows no error";
            // Capture with no frame must leave the dialog open, so completion is tested straight
            // away instead of being waited for.
            photo.CaptureCommand.Execute(null);
            if (photoPending.IsCompleted)
                return "no camera: Capture closed the drawer with no frame";
            photo.CancelCommand.Execute(null);
            if (!await WaitUntilAsync(() => photoPending.IsCompleted, 2) || await photoPending != null)
                return "no camera: Cancel did not close the photo drawer with null";
            if (photoScanner.DisposeCount != 1) return "no camera: the photo session was not disposed";

            return null;
        });
    }

    /// <summary>
    /// Drives the same commands that the product form's photo and scan buttons run, against a form
    /// that holds fake cameras.
    /// </summary>
    private static async Task<string?> CameraPhotoAndScanReachTheProductFormAsync(IServiceProvider services)
    {
        return await WithShellAsync(services, async shell =>
        {
            var session = services.GetRequiredService<ISessionService>();

            var photoScanner = new FakeScanner(true);
            var dialogs = DialogsWith(services, photoScanner);
            var form = new ProductDialogViewModel(services.GetRequiredService<ILocalizationService>(), dialogs, services.GetRequiredService<IProductImageEncoder>(), services.GetRequiredService<IFilePicker>());
            // The empty collections, and callbacks that only build a Brand, UnitOfMeasure or
            // Category or answer true, keep the form away from storage; only the dialog service
            // carries the fake camera.
            form.Initialize(session.OrganizationId, null, [], [], [], _ => Task.FromResult(true), name => Task.FromResult(new Brand { Name = name }), (name, plural) => Task.FromResult(new UnitOfMeasure { Name = name }), name => Task.FromResult(new Category { Name = name }), null);

            // Take photo: the command is exactly what the Foto button runs. The captured frame is
            // downsized by the encoder, and the camera is released once the drawer closes.
            var photo = form.TakePhotoCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0, 2))
                return "TakePhoto opened no drawer";
            var drawer = shell.DrawerStack;
            // Unlike the direct casts in the no-camera check, this pattern test reports a wrong
            // dialog as a failure instead of throwing.
            if (((object)drawer[^1].ViewModel) is not PhotoCaptureDialogViewModel capture)
                return "TakePhoto opened something other than the photo dialog";
            // The frame is emitted before Capture, so Capture has something to hand back, unlike
            // the no-camera case.
            photoScanner.EmitFrame(MakeCameraFrame(800, 600));
            capture.CaptureCommand.Execute(null);
            if (!await WaitUntilAsync(() => photo.IsCompleted, 2)) return "Capturar did not finish TakePhoto";
            // GetBaseException unwraps any AggregateException, so the report gives the innermost
            // error message.
            if (photo.IsFaulted) return "TakePhoto threw " + photo.Exception!.GetBaseException().Message;
            if (form.PreparedImage == null) return "the captured frame did not become the form's PreparedImage";
            // Uses the same 512×384 bound as the encoder check, which shows the form ran the
            // captured frame through the encoder.
            if (DescribeSize("form photo", form.PreparedImage.Bytes, 512, 384) is string fail) return fail;
            if (form.ImagePreview is not ImageSource) return "the captured photo did not become the form's preview";
            if (photoScanner.DisposeCount != 1) return "the photo session did not release the camera";

            // Scan barcode: a read runs exactly what the scan button runs and the code becomes the
            // form's barcode. A second form gets its own scanner and dialog service.
            var scannerService = new FakeScanner(true);
            var dialogs2 = DialogsWith(services, scannerService);
            var form2 = new ProductDialogViewModel(services.GetRequiredService<ILocalizationService>(), dialogs2, services.GetRequiredService<IProductImageEncoder>(), services.GetRequiredService<IFilePicker>());
            form2.Initialize(session.OrganizationId, null, [], [], [], _ => Task.FromResult(true), name => Task.FromResult(new Brand { Name = name }), (name, plural) => Task.FromResult(new UnitOfMeasure { Name = name }), name => Task.FromResult(new Category { Name = name }), null);
            var scan = form2.ScanBarcodeCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0, 2)) return "ScanBarcode opened no drawer";
            scannerService.EmitCode("4006381333931");
            if (!await WaitUntilAsync(() => scan.IsCompleted, 2)) return "a scanned code did not finish ScanBarcode";
            // The scanned code must arrive in the form's Barcode unchanged.
            if (form2.Barcode != "4006381333931") return $"the form's barcode is \"{form2.Barcode}\", expected the scanned code";
            return null;
        });
    }

    /// <summary>
    /// Needs no services: it builds the real product and purchase item views and checks that their
    /// camera controls are enabled once laid out.
    /// </summary>
    private static async Task<string?> CameraButtonsAreEnabledAsync()
    {
        var productForm = new ProductDialogView();
        var purchaseForm = new PackageItemFormDialogView();

        // One window, both forms.
        var panel = new StackPanel();
        panel.Children.Add(productForm);
        panel.Children.Add(purchaseForm);
        var window = new Window { Content = panel };
        try
        {
            // Moving the window far off-screen keeps it out of sight while it still activates and
            // lays out.
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.Activate();

            // Activate() is not synchronous: XamlRoot is null until the window finishes realising,
            // so wait for the forms to lay out before reading them.
            if (!await WaitUntilAsync(() =>
                    ((FrameworkElement)productForm).XamlRoot != null
                    && FindDescendants<ProductImagePicker>(productForm).Count > 0
                    && FindDescendants<Microsoft.UI.Xaml.Controls.Button>(productForm).Count > 0
                    && FindDescendants<Microsoft.UI.Xaml.Controls.Button>(purchaseForm).Count > 0, 2))
                return "the product form never laid out";
            // Single throws unless there is exactly one picker; the wait above only ensured at
            // least one.
            var picker = FindDescendants<ProductImagePicker>(productForm).Single();
            if (!picker.IsCaptureEnabled)
                return "ProductImagePicker.IsCaptureEnabled is still false in the product form";
            var pickerButtons = FindDescendants<Microsoft.UI.Xaml.Controls.Button>(picker);
            // [0] is "Elegir imagen", [1] is "Tomar foto" — the wiring is positional.
            if (pickerButtons.Count < 2 || !((Microsoft.UI.Xaml.Controls.Control)pickerButtons[1]).IsEnabled)
                return "\"Tomar foto\" is disabled in the product form";
            var inputs = FindDescendants<BarcodeInput>(productForm)
                .Concat(FindDescendants<BarcodeInput>(purchaseForm)).ToList();
            // One barcode input per form, so any other count means the tree search found too few
            // or too many.
            if (inputs.Count != 2) return $"expected a barcode input in each form, found {inputs.Count}";
            if (inputs.Any(i => !i.IsScanEnabled))
                return "a BarcodeInput still has IsScanEnabled = false";
            foreach (var input in inputs)
            {
                // Passes if any button inside the input is enabled; a disabled button alongside an
                // enabled one is not reported.
                if (!FindDescendants<Microsoft.UI.Xaml.Controls.Button>(input).Any(b => b.IsEnabled))
                    return "a barcode input's scan button is disabled";
            }
            return null;
        }
        finally { window.Close(); }
    }

    /// <summary>
    /// Each check is awaited before the next starts, so they never run at the same time.
    /// </summary>
    private static async Task AddCatalogChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("catalog.products-screen-reports-what-it-loaded", () => ProductsScreenReportsWhatItLoadedAsync(services));
        await checkAsync("catalog.movements-tab-shows-real-rows", () => CatalogMovementsTabShowsRealRowsAsync(services));
    }

    // Mounts the real Products page, switches to Movimientos through the tab command and waits
    // for the movements view to paint a row.
    private static async Task<string?> CatalogMovementsTabShowsRealRowsAsync(IServiceProvider services)
    {
        // Restored before the scope is created, so the page's queries run under a signed-in
        // session.
        RestoreSessionIfNeeded(services);

        var shellScope = services.CreateScope();
        try
        {
            // Mounts the page with its own window and navigation. Both are cleaned up by the inner
            // finally, and the scope is disposed last by the outer one.
            var (window, page, _, navigation, failure) = await MountRealProductsPageAsync(services, shellScope);
            try
            {
                // Checked inside the inner try, so the finally still clears navigation and closes
                // the window on this path.
                if (failure != null) return failure;
                var catalog = page.CatalogViewModel;
                if (catalog == null) return "ProductsPage.CatalogViewModel is null once mounted";
                // Fails instead of skipping, so a session without movement rights cannot make the
                // check pass without running the tab switch.
                if (!catalog.CanMovements)
                    return "the restored session cannot see Movimientos (inventory.manage) — this check needs a session that can, to exercise the real tab strip rather than skip it";
                catalog.SetTabCommand.Execute("movimientos");
                if (!await WaitUntilAsync(() => catalog.IsMovementsTab, 2))
                    return "SetTabCommand(\"movimientos\") ran but CurrentTab never became \"movimientos\"";
                // The property pattern guards against MovementsViewModel still being null before
                // the tab switch creates or assigns it.
                if (!await WaitUntilAsync(() => page.MovementsViewModel is { } movements && movements.Rows.Count > 0, 2))
                    return "the Movimientos tab never painted a row after the real tab switch — either ProductsPage's tab-switch wiring never called MovementsViewModel.InitializeAsync, or the query itself returned nothing";
                return null;
            }
            finally
            {
                // Navigation is cleared before the window closes, so the frame lets go of the page
                // while the window still exists.
                navigation.ClearFrame();
                window.Close();
            }
        }
        finally { shellScope.Dispose(); }
    }

    /// <summary>
    /// Loads the product list through a scoped ProductCatalogViewModel and fails when it holds no
    /// products. Categories and currency appear only in the failure detail and are not checked.
    /// </summary>
    private static async Task<string?> ProductsScreenReportsWhatItLoadedAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        var scope = services.CreateScope();
        try
        {
            var catalog = scope.ServiceProvider.GetRequiredService<ProductCatalogViewModel>();
            await catalog.ProductsViewModel.InitializeAsync();
            var session = scope.ServiceProvider.GetRequiredService<ISessionService>();
            // Report what was loaded, so a zero result says which session and catalog it came from.
            var detail = $"OrganizationId={session.OrganizationId}, " +
                $"Categories.Count={catalog.ProductsViewModel.Categories.Count}, " +
                $"Products.Count={catalog.ProductsViewModel.Products.Count}, " +
                $"BaseCurrencyCode={catalog.ProductsViewModel.BaseCurrencyCode}";
            // Any non-zero product count passes; for example, OrganizationId set and
            // Products.Count=0 fails and reports all four values.
            return catalog.ProductsViewModel.Products.Count == 0
                ? $"Productos loaded zero rows ({detail}) — the query itself returned nothing"
                : null;
        }
        finally { scope.Dispose(); }
    }

    /// <summary>
    /// Signs the session in from the local token store when nobody is signed in yet, and never
    /// replaces a session that already exists.
    /// </summary>
    private static void RestoreSessionIfNeeded(IServiceProvider services)
    {
        // The checks may run before anyone signed in: restore the stored session while it is still usable.
        var session = services.GetRequiredService<ISessionService>();
        if (session.IsAuthenticated) return;

        var store = services.GetRequiredService<LocalTokenStore>();
        var device = services.GetRequiredService<DeviceConfigService>();
        var stored = store.Load();
        // Nothing stored means the session stays signed out, and the checks that follow run
        // without a user.
        if (stored == null) return;
        // A stored entry needs a user. In the "local" auth mode its expiry is ignored; otherwise
        // ExpiresAt must still be later than the current UTC time, so an entry that expired an
        // hour ago is not restored.
        if (stored.HasUser && (device.AuthMode == "local" || stored.ExpiresAt > DateTime.UtcNow))
            session.SetSession(stored.UserId, stored.OrganizationId, stored.DeviceId, stored.UserName, stored.UserEmail, StoredSessionPermissions.Current(services, stored), stored.AccessToken, stored.RefreshToken);
    }

    // ------------------------------------------------------------------
    // Field centring
    //
    // A field with a control and no label keeps its own text on its own vertical midline.
    // ------------------------------------------------------------------

    private static async Task AddCenteringChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("controls.every-unlabelled-field-centres-its-text-vertically", () => EveryUnlabelledFieldCentresItsTextAsync(services));
    }

    /// <summary>
    /// The order of the tests matters: an empty set of readings fails first, so a guard that
    /// measured nothing cannot pass, and unmounted views fail next, before misalignment is counted.
    /// With 3 of 10 fields off, the message begins "3 of 10 label-less field(s)".
    /// </summary>
    private static async Task<string?> EveryUnlabelledFieldCentresItsTextAsync(IServiceProvider services)
    {
        var report = await MeasureCenteringAsync(services);
        var misaligned = report.Misaligned.ToList();
        if (report.Readings.Count == 0)
            return "no label-less field was found in any mounted view, so this guard measured nothing";
        if (report.NotMounted.Count > 0)
            return "these views could not be mounted, so their fields were not measured: " + string.Join(", ", report.NotMounted);
        if (misaligned.Count == 0)
            return null;
        var sb = new StringBuilder();
        sb.Append(misaligned.Count).Append(" of ").Append(report.Readings.Count)
          .Append(" label-less field(s) do not centre their text: ");
        // Only the first RecursionBound entries are listed; the rest are summarized as a count,
        // which keeps the message bounded.
        sb.Append(string.Join(" | ", misaligned.Take(RecursionBound)));
        if (misaligned.Count > RecursionBound) sb.Append(" | …and ").Append(misaligned.Count - RecursionBound).Append(" more");
        return sb.ToString();
    }

    /// <summary>
    /// Readings currently come only from the standalone controls measured below.
    /// </summary>
    private static async Task<CenteringReport> MeasureCenteringAsync(IServiceProvider services)
    {
        var report = new CenteringReport();

        // The controls themselves, standing apart from any template that could still be hiding one.
        await MeasureSiblingControlsAsync(report);

        return report;
    }

    /// <summary>
    /// Most controls are mounted both filled and empty, so centring is measured with text and
    /// without it.
    /// </summary>
    private static async Task MeasureSiblingControlsAsync(CenteringReport report)
    {
        var panel = new StackPanel { Width = 480, Spacing = 8 };
        panel.Children.Add(new FormTextBox { Text = "Mg" });
        panel.Children.Add(new FormTextBox());
        panel.Children.Add(new SearchBar { Text = "Mg" });
        panel.Children.Add(new SearchBar());
        panel.Children.Add(new BarcodeInput { Text = "Mg" });
        panel.Children.Add(new CurrencyAmountInput { Amount = 12 });
        panel.Children.Add(new FormComboBox { ItemsSource = ProbeItems, SelectedItem = "Mg" });
        panel.Children.Add(new FormComboBox { ItemsSource = ProbeItems, SelectedItem = "Mg", IsSearchable = true });
        panel.Children.Add(new FormDatePicker { SelectedDate = new DateTime(2026, 1, 15) });
        panel.Children.Add(new ConversionRateInput { CurrencyCode = "USD", BaseCurrencyCode = "CUP", Rate = "240" });

        // The ScrollViewer lets the whole stack lay out even if it is taller than the window.
        var window = new Window { Content = new ScrollViewer { Content = panel } };
        try
        {
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            // 560 leaves room for the 480-wide panel; the window height gives the stack room to
            // lay out.
            window.AppWindow.Resize(new SizeInt32(560, 1000));
            window.Activate();
            // A fixed delay replaces polling here. UpdateLayout then forces a synchronous measure
            // and arrange pass, so the positions read next are current.
            await Task.Delay(150);
            panel.UpdateLayout();
            // Recorded under this name as mounted before scanning, so the report lists it even if
            // no field in it qualifies.
            report.Mounted.Add("(standalone sibling controls)");
            ScanForUnlabelledFields(panel, "Siblings", report);
        }
        finally { window.Close(); }
    }
}
