using System.Runtime.InteropServices.WindowsRuntime;
using Valdarex.Catalog.Abstractions;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Valdarex.WinUI.SelfTest;

// Mounts the cost-sheet editor in a real window against the real database and returns
// the first check that failed, or null when every check passed.
public static partial class ShellSelfTest
{
    public static async Task<string?> RunAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var orgId = sp.GetRequiredService<ISessionService>().OrganizationId;

        // ------------------------------------------------------------------
        // E5.1 self-test: Save persists a draft against a real database, Publish versions it.
        //
        // It drives CostSheetEditorViewModel on a temporary sheet named with a unique stamp,
        // and afterwards sweeps every sheet carrying that stamp.
        // ------------------------------------------------------------------
        var currency = await sp.GetRequiredService<ICurrencyRepository>().GetBaseAsync(orgId);
        if (currency is null)
        {
            return "the database has no base currency configured";
        }
        var costSheets = sp.GetRequiredService<ICostSheetRepository>();
        var stamp = $"E51 self-test {Guid.NewGuid():N}";
        var sheet = new CostSheet
        {
            OrganizationId = orgId,
            Name = stamp,
            BaseCurrencyId = currency.Id,
            MarginPercent = 30m,
            MonthlyVolume = 900m,
        };
        var keepIngredient = new CostSheetLine
        {
            CostSheetId = sheet.Id,
            Type = CostSheetLineType.Ingredient,
            Description = "Insumo",
            CurrencyId = currency.Id,
            Quantity = 2m,
            UnitPrice = 5m,
            SortOrder = 0,
        };
        keepIngredient.Normalize();
        var keepElaboration = new CostSheetLine
        {
            CostSheetId = sheet.Id,
            Type = CostSheetLineType.Elaboration,
            Description = "Elaboracion",
            CurrencyId = currency.Id,
            Workers = 1m,
            HourlyWage = 10m,
            TimeNormHours = 0.1m,
            SortOrder = 1,
        };
        keepElaboration.Normalize();
        sheet.Lines.Add(keepIngredient);
        sheet.Lines.Add(keepElaboration);
        sheet.Lines.Add(new CostSheetLine
        {
            CostSheetId = sheet.Id,
            Type = CostSheetLineType.Rent,
            Description = "Arrendamiento",
            CurrencyId = currency.Id,
            TotalCost = 900m,
            Yield = 900m,
            UnitCostInLineCurrency = 1m,
            SortOrder = 2,
        });
        await costSheets.SaveAsync(sheet);

        // The window starts parked off-screen and is activated there so the editor lays out.
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(sp);
        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };

        try
        {
            await vm.InitializeForSheetAsync(sheet.Id);
            await vm.WhenIdleAsync();
            if (vm.MissingCount != 0)
            {
                return "the complete test sheet still reports gaps: " +
                       string.Join(" | ", vm.Missing.Where(m => m.IsMissing).Select(m => m.Text));
            }

            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.Activate();
            if (!await WaitUntilAsync(() => view.ActualHeight > 0, seconds: 2))
            {
                return "the editor never laid out";
            }

            vm.RecipeRows[0].UnitPriceInput = "6";
            await vm.WhenIdleAsync();
            await vm.SaveCommand.ExecuteAsync(null);
            await vm.WhenIdleAsync();

            var draft = await costSheets.GetDraftAsync(null, sheet.Id);
            if (draft is null)
            {
                return "Save did not leave a draft of the sheet";
            }
            if (draft.Status != CostSheetStatus.Draft || draft.IsCurrent || draft.VersionNumber != 0)
            {
                return "the draft is not a draft (status, current or version number are wrong)";
            }
            var untouched = await costSheets.GetByIdAsync(sheet.Id);
            if (untouched is null || !untouched.IsCurrent || untouched.VersionNumber != 1)
            {
                return "Save touched the published version";
            }
            if (untouched.Lines.First(l => l.Type == CostSheetLineType.Ingredient).UnitPrice != 5m)
            {
                return "Save changed the published version's line instead of the draft's";
            }
            if (!await WaitUntilAsync(() => vm.DiffersFromPublished, seconds: 2))
            {
                return "the draft differs from the published version and the page does not say so";
            }
            if (!await WaitUntilAsync(() => view.DraftBanner.Visibility == Visibility.Visible, seconds: 2))
            {
                return "the strip \"difiere de la versión\" is not visible on the mounted editor";
            }

            await vm.PublishCommand.ExecuteAsync(null);

            var page = await costSheets.GetCurrentPageAsync(orgId, 0, 20, stamp);
            // Exactly one sheet per name, and it carries the published version.
            var versions = page.Items.SingleOrDefault();
            if (versions is null || versions.VersionNumber != 2 ||
                versions.Status != CostSheetStatus.Published || versions.PublishedAt is null)
            {
                return "Publish did not leave version 2 as the published sheet";
            }
            if ((await costSheets.GetDraftAsync(null, versions.Id)) is not null ||
                (await costSheets.GetByIdAsync(sheet.Id))?.IsCurrent == true)
            {
                return "after Publish there is still a draft, or version 1 is still current";
            }
            return null;
        }
        finally
        {
            window.Close();
            vm.Dispose();

            foreach (var row in (await costSheets.GetCurrentPageAsync(orgId, 0, 50, stamp)).Items)
            {
                await CleanUpTempSheetAsync(costSheets, row);
            }
            var stray = await costSheets.GetDraftAsync(null, sheet.Id);
            if (stray is not null)
            {
                await CleanUpTempSheetAsync(costSheets, stray);
            }
            await CleanUpTempSheetAsync(costSheets, sheet);
        }
    }

    // Renders the element's visual tree off screen and encodes it as a PNG.
    private static async Task Capture(FrameworkElement element, string path)
    {
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(element);

        IBuffer pixels = await bitmap.GetPixelsAsync();
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight,
            96,
            96,
            pixels.ToArray());
        await encoder.FlushAsync();

        using var reader = new DataReader(stream.GetInputStreamAt(0));
        var bytes = new byte[stream.Size];
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        await File.WriteAllBytesAsync(path, bytes);
    }
}
