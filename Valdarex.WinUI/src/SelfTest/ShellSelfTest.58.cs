/*
 * Seeds a stock-tracked product whose only stock, 40 units, sits in a warehouse location, then
 * drives three screens in their own windows and records what it finds. Seeding runs in one
 * dependency-injection scope that is disposed before any UI is built, and only the product id
 * carries over into the screen checks. The Ubicaciones, Traspasos and POS sections each mount
 * their own window or frame and tear it down in a finally block. Failures are collected into a
 * list so later sections still run, but a section that cannot mount returns its own message at
 * once and drops anything already collected. PNG shots go under the application base directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Sync;
using Valdarex.Ui.Core.Basics;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.IO;
using UiKeys = Valdarex.Ui.Core.UiValidationKeys;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Transfers;
using Valdarex.Ui.Core.Views.Reception;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Windows shell UI self-test for stock held in another location.
/// Seeds a product whose only stock sits in the warehouse, then checks the Ubicaciones tab,
/// the Traspasos cart and the POS out-of-stock tile with its "Traer" action,
/// saving PNG shots into the <c>locations-shots</c> directory.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>Runs the self-test and returns <c>null</c> on success, otherwise a message that
    /// names every failure it found, joined with "; ".</summary>
    public static async System.Threading.Tasks.Task<string?> RunAsync(IServiceProvider services)
    {
        // A non-null message here ends the run before any data is written, and that message
        // becomes the result.
        var snapshot = DatabaseIsAnIsolatedCopy(services);
        if (snapshot is not null)
            return snapshot;

        // Runs before the session service is read, because its OrganizationId and UserId tag every
        // row seeded below.
        RestoreSessionIfNeeded(services);

        var session = services.GetRequiredService<Ui.Core.Services.ISessionService>();
        // CreateDirectory does nothing when the directory already exists, so repeated runs reuse
        // the same folder and file names.
        var shotDirectory = Path.Combine(AppContext.BaseDirectory, "locations-shots");
        Directory.CreateDirectory(shotDirectory);

        Guid productId;
        // Only productId leaves this scope. The repositories are resolved from the scope's
        // provider and go away with it.
        using (var seedScope = services.CreateScope())
        {
            var provider = seedScope.ServiceProvider;
            var locations = provider.GetRequiredService<ILocationRepository>();
            // A warehouse is created only when none exists, so repeated runs do not add more of
            // them.
            if (!(await locations.GetAllAsync(session.OrganizationId)).Any(l => l.Kind == LocationKind.Warehouse))
            {
                await locations.SaveAsync(new Location
                {
                    OrganizationId = session.OrganizationId,
                    Name = "Almacén",
                    Kind = LocationKind.Warehouse,
                });
            }

            // Reads the list again so that a warehouse saved just above is found. When several
            // warehouses exist, the first one returned is used.
            var warehouse = (await locations.GetAllAsync(session.OrganizationId)).First(l => l.Kind == LocationKind.Warehouse);
            // The base currency becomes the lot's cost currency. Without it nothing can be seeded,
            // so the run stops here.
            var currency = await provider.GetRequiredService<ICurrencyRepository>().GetBaseAsync(session.OrganizationId);
            if (currency is null)
                return "the copy has no base currency";

            // Takes the root provider rather than the seed scope. A returned message stops the
            // run.
            var shiftFailure = await EnsureSandboxShiftAsync(services);
            if (shiftFailure is not null)
                return shiftFailure;

            // "Arroz de almacén " is 17 characters, so cutting the name to 24 keeps 7 hex digits
            // of a new Guid. Each run therefore gets a distinct name.
            var product = new Product
            {
                OrganizationId = session.OrganizationId,
                Name = $"Arroz de almacén {Guid.NewGuid():N}".Substring(0, 24),
                TracksStock = true,
            };
            await provider.GetRequiredService<IProductRepository>().SaveAsync(product);

            // "LOC-" plus 32 hex digits is cut to 12, which keeps 8 of them. A rate of 1 matches a
            // cost held in the base currency.
            var lot = new Lot
            {
                OrganizationId = session.OrganizationId,
                ProductId = product.Id,
                Code = $"LOC-{Guid.NewGuid():N}".Substring(0, 12),
                CostCurrencyId = currency.Id,
                AppliedRate = 1m,
            };
            await provider.GetRequiredService<ILotRepository>().SaveAsync(lot);

            // A single Entry of 40 into the new lot, so ResultingStock equals Quantity. This 40 is
            // the figure that sections [2] and [3] expect.
            await provider.GetRequiredService<ILotMovementRepository>().AddAsync(new LotMovement
            {
                LotId = lot.Id,
                LocationId = warehouse.Id,
                Type = LotMovementType.Entry,
                Quantity = 40m,
                ResultingStock = 40m,
                UserId = session.UserId,
            });

            productId = product.Id;
        }

        // Each check appends a tagged message here instead of returning, so one failure does not
        // hide the rest.
        var problems = new List<string>();

        // ---- [1] the Ubicaciones tab ----
        using (var nomenclators = await MountNomenclatorsAsync(services))
        {
            try
            {
                // A page that did not mount, or has no view model, leaves nothing to check, so the
                // run returns at once.
                if (nomenclators.Page?.ViewModel is null)
                    return "the Nomencladores page did not mount";

                // A fixed window size keeps the screenshot comparable from run to run.
                nomenclators.Window.AppWindow.Resize(new SizeInt32(1280, 800));
                // The "locations" key switches tabs. The tab's view model must then be a
                // LocationsViewModel for the checks below to apply.
                nomenclators.Page.ViewModel.SetTabCommand.Execute("locations");
                if (nomenclators.Page.ViewModel.CurrentTabViewModel is not LocationsViewModel locationsVm)
                    return "the locations tab has no LocationsViewModel";

                // Two or more entries stands for the store plus the seeded or existing warehouse.
                if (!await WaitUntilAsync(() => locationsVm.Locations.Count >= 2, 2))
                    problems.Add("[1] the Ubicaciones tab never listed a store and a warehouse");

                // The fixed pause lets the list render before the capture.
                await Task.Delay(400);
                await SavePngAsync(nomenclators.Frame, Path.Combine(shotDirectory, "locations-tab.png"));
            }
            finally
            {
                // Drawers are closed even when a return or an exception leaves the try block.
                await CloseAllDrawersAsync(nomenclators.Shell);
            }
        }

        // ---- [2] the Traspasos cart ----
        using (var transfersScope = services.CreateScope())
        {
            // Points the shared drawer host at this scope's shell view model, so the page works
            // against a shell that is disposed with the scope.
            services.GetRequiredService<IDrawerHost>().SetShell(transfersScope.ServiceProvider.GetRequiredService<ShellViewModel>());
            var navigation = services.GetRequiredService<WinUiNavigationService>();
            var frame = new Frame();
            var window = new Window { Content = frame };
            try
            {
                // The window sits far off the visible desktop but is still activated and sized, so
                // layout and realization of elements happen.
                window.AppWindow.Move(new PointInt32(-8000, -8000));
                window.AppWindow.Resize(new SizeInt32(1400, 900));
                window.Activate();
                // Navigation now targets this frame. The finally block detaches it again.
                navigation.SetFrame(new FrameNavigationTarget(frame));
                navigation.NavigateTo<TransfersViewModel>();
                if (frame.Content is not TransfersPage page)
                    return "navigating to TransfersViewModel did not produce a TransfersPage";

                // The product row appears once the view model has loaded the warehouse's stock.
                if (!await WaitUntilAsync(() => page.ViewModel.Products.Any(r => r.ProductId == productId), 2))
                {
                    problems.Add("[2] Traspasos never listed the product the warehouse holds");
                }
                else
                {
                    var transfers = page.ViewModel;
                    var row = transfers.Products.First(r => r.ProductId == productId);
                    // The origin stock must equal the 40 units seeded into the warehouse.
                    if (row.OriginStock != 40m)
                        problems.Add($"[2] the tile says the origin holds {row.OriginStock}, expected 40");
                    // Both place names must be non-empty and different, or the transfer would have
                    // no real origin and destination.
                    if (transfers.FromName.Length == 0 || transfers.ToName.Length == 0 || transfers.FromName == transfers.ToName)
                        problems.Add($"[2] the places are \"{transfers.FromName}\" -> \"{transfers.ToName}\"");

                    // The repeater creates tiles lazily, so the code waits for one to exist. Tiles
                    // are matched by reference to the same row object, not by product id.
                    if (!await WaitUntilAsync(() => FindAllDescendants<ProductCard>(page.ProductsRepeater).Any(c => ReferenceEquals(c.DataContext, row)), 2))
                    {
                        problems.Add("[2] no tile realized for the product");
                    }
                    else
                    {
                        var card = FindAllDescendants<ProductCard>(page.ProductsRepeater).First(c => ReferenceEquals(c.DataContext, row));
                        // Transfer tiles must hide the price and carry the alternate quantity
                        // command.
                        if (card.PriceVisible)
                            problems.Add("[2] the tile still shows a price on the transfer screen");
                        if (card.AlternateCommand is null)
                            problems.Add("[2] the tile has no quantity (hold / right click) action wired");

                        // A single tap must leave exactly one cart line with quantity 1.
                        if (!card.TryActivate())
                        {
                            problems.Add("[2] a tap on the tile did not add it");
                        }
                        else if (transfers.Lines.Count != 1 || transfers.Lines[0].Quantity != 1m)
                        {
                            problems.Add($"[2] the tap left {transfers.Lines.Count} line(s)");
                        }
                        else
                        {
                            transfers.AllCommand.Execute(transfers.Lines[0]);
                            if (transfers.Lines[0].Quantity != 40m)
                                problems.Add($"[2] \"Todo\" left {transfers.Lines[0].Quantity}, expected 40");
                            if (!page.MoveButton.IsEnabled)
                                problems.Add("[2] \"Mover ahora\" is disabled with a line in the cart");

                            // The wait's result is ignored. The stepper is looked up again, and a
                            // null result is handled just below.
                            await WaitUntilAsync(() => TransfersPage.FindStepper(page.LinesRepeater) is not null, 2);
                            var stepper = TransfersPage.FindStepper(page.LinesRepeater);
                            // The stepper must be typable and treat an empty box as zero.
                            if (stepper is null || stepper.CommitCommand is null || !stepper.EmptyMeansZero)
                            {
                                problems.Add("[2] the cart line has no typable quantity box");
                            }
                            else
                            {
                                // 999 exceeds the 40 held, so the line must stay at 40 and the
                                // view model must flag an error status.
                                stepper.CommitCommand.Execute(new QuantityChange(transfers.Lines[0], 999m));
                                if (transfers.Lines[0].Quantity != 40m || !transfers.StatusIsError)
                                    problems.Add($"[2] typing 999 left {transfers.Lines[0].Quantity} (error {transfers.StatusIsError}), expected 40 with a reason");

                                // 12 lies within 0..40 and must be kept as typed.
                                stepper.CommitCommand.Execute(new QuantityChange(transfers.Lines[0], 12m));
                                if (transfers.Lines[0].Quantity != 12m)
                                    problems.Add($"[2] typing 12 left {transfers.Lines[0].Quantity}");

                                // Restores the line to 40 so the screenshot shows a full line.
                                transfers.AllCommand.Execute(transfers.Lines[0]);
                            }
                        }
                    }

                    await Task.Delay(700);
                    await SavePngAsync(frame, Path.Combine(shotDirectory, "transfers-cart.png"));
                    // Empties the transfer cart. This runs only on the branch where the product
                    // was listed.
                    transfers.ClearCommand.Execute(null);
                }
            }
            finally
            {
                // Detaches navigation from the throwaway frame before its window closes.
                navigation.ClearFrame();
                window.Close();
            }
        }

        // ---- [3] the POS out-of-stock tile and "Traer" ----
        using (var posScope = services.CreateScope())
        {
            services.GetRequiredService<IDrawerHost>().SetShell(posScope.ServiceProvider.GetRequiredService<ShellViewModel>());
            var cart = services.GetRequiredService<ICartService>();
            // The cart service is shared across scopes. It is cleared here and again in finally,
            // so the POS starts and ends with no lines.
            cart.Clear();
            var navigation = services.GetRequiredService<WinUiNavigationService>();
            var frame = new Frame();
            var window = new Window { Content = frame };
            try
            {
                // Mounts the POS at 1600 by 1000 DIP. The result carries either a failure message
                // or the view model.
                var mount = await MountPosForTapAsync(navigation, frame, window, 1600, 1000);
                if (mount.Failure is not null)
                    return mount.Failure;

                var pos = mount.Vm;
                // The checks run in order: the product is listed, then out of stock in the store,
                // then its note mentions "40" by ordinal match.
                var row = pos.Products.FirstOrDefault(r => r.ProductId == productId);
                if (row is null)
                    problems.Add("[3] the POS grid does not list the product at all");
                else if (!row.IsOutOfStock)
                    problems.Add("[3] the store has none of it, yet the tile is not out of stock");
                else if (string.IsNullOrEmpty(row.OtherLocationsNote) || !row.OtherLocationsNote.Contains("40", StringComparison.Ordinal))
                    problems.Add("[3] the out-of-stock tile does not say the warehouse holds 40: \"" + row.OtherLocationsNote + "\"");

                await Task.Delay(600);

                // The POS is laid out at 1600 and then 1000 DIP wide, with a pause after each
                // resize so layout settles.
                foreach (var width in new[] { 1600, 1000 })
                {
                    window.AppWindow.Resize(new SizeInt32(width, 1000));
                    await Task.Delay(700);

                    var note = row?.OtherLocationsNote;
                    // With no note there is nothing to measure, so the loop ends and no POS
                    // screenshots are taken.
                    if (note is null || note.Length <= 0)
                        break;

                    var card = FindAllDescendants<ProductCard>(frame).FirstOrDefault(c => ReferenceEquals(c.DataContext, row));
                    // The reference line is the TextBlock whose text equals the note exactly.
                    var reference = card is null ? null : FindAllDescendants<TextBlock>(card).FirstOrDefault(t => t.Text == note);
                    if (card is null || reference is null)
                    {
                        problems.Add($"[3] at {width} DIP the tile or its reference line is not on screen");
                        continue;
                    }

                    // Maps an element's own rectangle into the card's coordinates, so all bounds
                    // share one origin.
                    Rect BoundsInCard(FrameworkElement element) =>
                        element.TransformToVisual(card).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

                    var referenceBounds = BoundsInCard(reference);
                    // Allows 0.5 DIP for rounding. For a card 120 tall, a bottom of 120.4 passes
                    // and 120.6 is reported.
                    if (referenceBounds.Bottom > card.ActualHeight + 0.5 || referenceBounds.Right > card.ActualWidth + 0.5)
                        problems.Add($"[3] at {width} DIP the reference line leaves the tile ({referenceBounds})");
                    // Taller than twice the font size counts as wrapped. At FontSize 12, anything
                    // over 24 DIP is flagged.
                    if (reference.ActualHeight > reference.FontSize * 2d)
                        problems.Add($"[3] at {width} DIP the reference line wraps ({reference.ActualHeight:0.#} DIP tall)");

                    // Takes every TextBlock and Button in the card except the reference line
                    // itself.
                    foreach (var element in FindAllDescendants<FrameworkElement>(card)
                                 .Where(e => e is TextBlock or Button && !(e is TextBlock text && text.Text == note)))
                    {
                        var bounds = BoundsInCard(element);
                        // Uses strict interval overlap on both axes. Zero-sized elements are
                        // skipped, and edges that merely touch are not reported.
                        if (bounds.Width > 0d && bounds.Height > 0d
                            && bounds.Left < referenceBounds.Right && referenceBounds.Left < bounds.Right
                            && bounds.Top < referenceBounds.Bottom && referenceBounds.Top < bounds.Bottom)
                        {
                            problems.Add($"[3] at {width} DIP the reference line overlaps {element.GetType().Name} {(element as TextBlock)?.Text} ({bounds})");
                        }
                    }

                    // The "Traer" action is exercised only at the wider size.
                    if (width == 1600)
                    {
                        // Reaching this line means the note was non-null, which needs a non-null
                        // row, so the null-forgiving operator holds.
                        if (!row!.CanBring)
                        {
                            problems.Add("[3] the sold-out tile with stock in the warehouse offers no \"Traer\"");
                        }
                        else
                        {
                            // The button is found by its content being the string "Traer".
                            var bring = FindAllDescendants<Button>(card).FirstOrDefault(b => Equals(b.Content, "Traer"));
                            if (bring is null || bring.Visibility != Visibility.Visible)
                            {
                                problems.Add("[3] the \"Traer\" button is not on the sold-out tile");
                            }
                            else
                            {
                                var launcher = services.GetRequiredService<ITransferLauncher>();
                                // The launcher's handler is swapped for one that records the call,
                                // and restored in finally even if the command throws.
                                var previousHandler = launcher.Handler;
                                var navigated = false;
                                launcher.Handler = () => navigated = true;
                                TransferRequest? request;
                                try
                                {
                                    pos.BringCommand.Execute(row);
                                    // The pending request is taken inside the try block, while the
                                    // recording handler is still in place.
                                    request = launcher.TakePending();
                                }
                                finally
                                {
                                    launcher.Handler = previousHandler;
                                }

                                if (!navigated)
                                    problems.Add("[3] \"Traer\" did not ask the shell to open Traspasos");
                                // A null request yields a null ProductId, which never equals
                                // productId, so a missing request is reported here too.
                                if (request?.ProductId != productId)
                                    problems.Add($"[3] \"Traer\" asked Traspasos for {request?.ProductId}, expected {productId}");
                                if (request?.FromLocationId is null || request.ToLocationId is null)
                                    problems.Add("[3] \"Traer\" did not name the two places");
                            }
                        }

                        // The 1600 pass saves this shot and then pos-reference.png, so two
                        // captures are taken at that width.
                        await SavePngAsync(frame, Path.Combine(shotDirectory, "pos-bring.png"));
                    }

                    if (width == 1600)
                        await SavePngAsync(frame, Path.Combine(shotDirectory, "pos-reference.png"));
                    else
                        await SavePngAsync(frame, Path.Combine(shotDirectory, "pos-reference-1000.png"));
                }
            }
            finally
            {
                navigation.ClearFrame();
                window.Close();
                // The cart is cleared again so the run leaves no POS lines behind.
                cart.Clear();
            }
        }

        // Null means every check passed. Otherwise the messages are joined with "; ".
        return problems.Count == 0 ? null : string.Join("; ", problems);
    }

}
