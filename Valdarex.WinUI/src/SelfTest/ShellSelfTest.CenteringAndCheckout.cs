/*
 * Helpers for two kinds of self-test: a scan that measures whether the text inside unlabelled
 * input fields sits at the field's vertical middle, and checks that point-of-sale checkout opens
 * its drawer and that a transfer payment line draws a QR code. ScanForUnlabelledFields walks text
 * boxes, combo boxes and date pickers under a root, skips fields with a label through IsLabelless,
 * names each field through FieldName, and sorts every field it keeps into the report's Readings,
 * NotShown or Unmeasurable lists. The checkout checks share OpenCheckoutDrawerAsync, which mounts
 * PosPage off screen, adds a sellable product and runs the checkout command. It returns the
 * window, shell and navigation it used so the caller's finally can close the drawer, clear the
 * frame, close the window and empty the cart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Measures where the text of every unlabelled `TextBox`, `ComboBox` and
    /// `CalendarDatePicker` under `root` sits relative to the field's own vertical
    /// middle. Fields that are not laid out go to `NotShown`; fields whose text
    /// position cannot be read go to `Unmeasurable`.
    /// </summary>
    private static void ScanForUnlabelledFields(FrameworkElement root, string where, CenteringReport report)
    {
        // A single counter runs across all three loops and is advanced before any filtering, so
        // the numbers mark position within the whole scan: after five text boxes, the first combo
        // box is #6.
        var ordinal = 0;

        foreach (var box in FindAllDescendants<TextBox>(root))
        {
            ordinal++;
            // Multi-line boxes and boxes that have a label are skipped, but each still used up an
            // ordinal.
            if (box.AcceptsReturn || !IsLabelless(box, out var owner))
            {
                continue;
            }

            // The text box inside an editable `ComboBox` is collapsed until the
            // combo is edited, so it is shown for the duration of the measurement.
            var editableCombo = box.Name == "EditableText" ? FindAncestor<ComboBox>(box) : null;
            // Only the collapsed inner text box of an editable ComboBox is revealed; its original
            // visibility is put back on every path below.
            var revealed = editableCombo != null && editableCombo.IsEditable && box.ActualHeight <= 0;
            var originalVisibility = box.Visibility;
            if (revealed)
            {
                box.Visibility = Visibility.Visible;
                box.UpdateLayout();
            }

            // A box that still has no size after any reveal is listed as not shown instead of
            // being measured.
            if (box.ActualHeight <= 0 || box.ActualWidth <= 0)
            {
                if (revealed)
                {
                    box.Visibility = originalVisibility;
                }

                report.NotShown.Add($"{where} / {FieldName(box, owner, ordinal)}");
                continue;
            }

            var name = FieldName(box, owner, ordinal);
            // When the box sits inside an AutoSuggestBox, the probe text is set through that
            // host's Text rather than on the inner box.
            var suggestHost = FindAncestor<AutoSuggestBox>(box);

            void SetProbe(string text)
            {
                if (suggestHost != null)
                {
                    suggestHost.Text = text;
                }
                else
                {
                    box.Text = text;
                }
            }

            Windows.Foundation.Rect caretRectangle;
            var originalText = box.Text;
            try
            {
                // The "Mg" probe is set only when the box is empty, and the finally below puts the
                // empty text back.
                if (originalText.Length == 0)
                {
                    // An empty `TextBox` has no character to measure, so a probe text is set for the read.
                    SetProbe("Mg");
                    box.UpdateLayout();
                }

                // The caret rectangle of character 0 at its leading edge stands for where the text
                // line sits in the box.
                caretRectangle = box.GetRectFromCharacterIndex(0, false);
            }
            catch (Exception exception)
            {
                // The continue inside catch still runs the finally, so the probe text and the
                // original visibility are restored even for an unmeasurable field.
                report.Unmeasurable.Add($"{where} / {name} ({exception.GetType().Name})");
                continue;
            }
            finally
            {
                if (originalText.Length == 0)
                {
                    SetProbe(originalText);
                }

                if (revealed)
                {
                    box.Visibility = originalVisibility;
                }
            }

            // A zero-height rectangle gives no vertical centre to compare, so the field is
            // recorded as unmeasurable.
            if (caretRectangle.Height <= 0)
            {
                report.Unmeasurable.Add($"{where} / {name} (empty caret rectangle)");
                continue;
            }

            // The caret rectangle is relative to the text view inside the
            // `ScrollContentPresenter`, so that view's offset within the box is added.
            var presenter = FindAllDescendants<ScrollContentPresenter>(box).FirstOrDefault();
            // The first ScrollContentPresenter's first child is treated as the text view; a
            // missing presenter, or one with no children, makes the field unmeasurable.
            if (presenter == null || VisualTreeHelper.GetChildrenCount(presenter) <= 0)
            {
                report.Unmeasurable.Add($"{where} / {name} (no text view)");
                continue;
            }

            var textView = VisualTreeHelper.GetChild(presenter, 0) as FrameworkElement;
            if (textView == null)
            {
                report.Unmeasurable.Add($"{where} / {name} (no text view)");
                continue;
            }

            var presenterY = textView.TransformToVisual(box).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            // The measured centre is the text view's offset plus the caret's top plus half its
            // height, and the expected centre is half the box height. For example, an offset of 6,
            // caret top 0 and caret height 20 give 16, which matches a 32-high box.
            report.Readings.Add(new FieldReading(where, name, presenterY + caretRectangle.Y + (caretRectangle.Height / 2), box.ActualHeight / 2, box.ActualHeight));
        }

        foreach (var box in FindAllDescendants<ComboBox>(root))
        {
            ordinal++;
            if (!IsLabelless(box, out var owner))
            {
                continue;
            }

            if (box.ActualHeight <= 0 || box.ActualWidth <= 0)
            {
                report.NotShown.Add($"{where} / {FieldName(box, owner, ordinal)}");
                continue;
            }

            // A `ComboBox` shows its selection through its `ContentPresenter` part.
            var contentPresenter = FindAllDescendants<ContentPresenter>(box).FirstOrDefault(p => p.Name == "ContentPresenter");
            // The first visible, laid-out TextBlock with text inside the part named
            // "ContentPresenter" is taken as the shown selection; a combo with nothing selected
            // therefore lands in Unmeasurable.
            var shown = contentPresenter == null ? null : FindAllDescendants<TextBlock>(contentPresenter).FirstOrDefault(t => t.ActualHeight > 0 && t.Visibility == Visibility.Visible && t.Text.Length > 0);
            var name = FieldName(box, owner, ordinal);

            if (shown == null)
            {
                report.Unmeasurable.Add($"{where} / {name} (no text shown)");
                continue;
            }

            // The text's centre is its top in box coordinates plus half its height, compared with
            // half the box's height.
            var shownY = shown.TransformToVisual(box).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            report.Readings.Add(new FieldReading(where, name, shownY + shown.ActualHeight / 2, box.ActualHeight / 2, box.ActualHeight));
        }

        foreach (var picker in FindAllDescendants<CalendarDatePicker>(root))
        {
            ordinal++;
            if (!IsLabelless(picker, out var owner))
            {
                continue;
            }

            if (picker.ActualHeight <= 0 || picker.ActualWidth <= 0)
            {
                report.NotShown.Add($"{where} / {FieldName(picker, owner, ordinal)}");
                continue;
            }

            // A `CalendarDatePicker` draws its value in the `DateText` part.
            var display = FindAllDescendants<TextBlock>(picker).FirstOrDefault(t => t.Name == "DateText" && t.ActualHeight > 0);
            var name = FieldName(picker, owner, ordinal);

            // With no laid-out DateText, for example when the part is missing from the template,
            // there is no text line to measure.
            if (display == null)
            {
                report.Unmeasurable.Add($"{where} / {name} (no date text)");
                continue;
            }

            var origin = display.TransformToVisual(picker).TransformPoint(new Windows.Foundation.Point(0, 0));
            // As with the other fields, the date text's centre in picker coordinates is compared
            // with half the picker's height.
            report.Readings.Add(new FieldReading(where, name, origin.Y + display.ActualHeight / 2, picker.ActualHeight / 2, picker.ActualHeight));
        }
    }

    /// <summary>
    /// Walks up from `field` to the nearest ancestor with a public string `Label`
    /// property and reports whether that label is empty. A field inside a control
    /// with a `CurrencyLabel` counts as labelled; a field with no labelling ancestor
    /// counts as unlabelled.
    /// </summary>
    private static bool IsLabelless(DependencyObject field, out FrameworkElement? owner)
    {
        // owner stays null unless an ancestor with a string Label is found.
        owner = null;
        for (var ancestor = VisualTreeHelper.GetParent(field); ancestor != null; ancestor = VisualTreeHelper.GetParent(ancestor))
        {
            // The nearest ancestor with a public instance string Label property decides the
            // result: a null or empty label means unlabelled, and that ancestor is returned as the
            // owner.
            var label = ancestor.GetType().GetProperty("Label", BindingFlags.Instance | BindingFlags.Public);
            if (label != null && label.PropertyType == typeof(string) && ancestor is FrameworkElement element)
            {
                owner = element;
                return string.IsNullOrEmpty((string?)label.GetValue(ancestor));
            }

            // A CurrencyLabel property of any type, on an ancestor that had no usable Label, marks
            // the field as labelled and leaves owner null.
            if (ancestor.GetType().GetProperty("CurrencyLabel") != null)
            {
                return false;
            }
        }

        // Reaching the root without finding either property counts as unlabelled.
        return true;
    }

    /// <summary>
    /// The field is named after the owner when there is one, and otherwise after itself. The
    /// owner's name is preferred, then the field's own. A TextBox named "Qty" with no owner at
    /// ordinal 3 becomes "TextBox 'Qty' #3", and an unnamed one becomes "TextBox #3".
    /// </summary>
    private static string FieldName(FrameworkElement field, FrameworkElement? owner, int index)
    {
        var subject = owner ?? field;
        var shownName = !string.IsNullOrEmpty(subject.Name) ? subject.Name : !string.IsNullOrEmpty(field.Name) ? field.Name : null;
        return $"{subject.GetType().Name}{(shownName == null ? string.Empty : " '" + shownName + "'")} #{index}";
    }

    /// <summary>
    /// The two checks below run first, then the checkout redesign checks are added through the same
    /// callback.
    /// </summary>
    private static async Task AddCheckoutChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("pos.checkout-command-opens-a-drawer", () => CheckoutCommandOpensADrawerAsync(services));
        await checkAsync("pos.checkout-transfer-amount-does-not-throw-a-pending-exception", () => CheckoutTransferAmountDoesNotThrowAPendingExceptionAsync(services));
        await AddCheckoutRedesignChecksAsync(checkAsync, services);
    }

    private static async Task<string?> CheckoutCommandOpensADrawerAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var cartService = services.GetRequiredService<ICartService>();

        // The result is kept in a variable rather than returned early, so the single return comes
        // after the finally has cleaned up.
        string? failure = null;
        var (window, _, cartViewModel, dialog, shell, navigation, _, openResult) = await OpenCheckoutDrawerAsync(services, shellScope);
        try
        {
            // A null openResult means OpenCheckoutDrawerAsync reached its success return, so
            // dialog and cartViewModel are set, which the null-forgiving operators rely on.
            if (openResult is not null)
            {
                failure = openResult;
            }
            else if (dialog!.Total != cartViewModel!.CartTotal)
            {
                failure = $"the checkout dialog shows Total={dialog.Total} but the cart's own CartTotal is {cartViewModel.CartTotal}";
            }
            else
            {
                // A separate ViewModel is built directly from the container's services and
                // initialized with a total of 1, empty collections and showCustomer false, to
                // check that the customer section stays hidden and empty.
                var dialogVm = new CheckoutDialogViewModel(
                    services.GetServices<IPaymentQrPayloadBuilder>(),
                    services.GetRequiredService<IQrCodeService>(),
                    services.GetRequiredService<ILocalizationService>());
                dialogVm.Initialize(1m, [], new Dictionary<Guid, decimal>(), [], customers: null, showCustomer: false);
                if (dialogVm.ShowCustomer || dialogVm.Customers.Count != 0)
                {
                    failure = "the checkout ViewModel still offers the customer with showCustomer = false";
                }
                else
                {
                    // The view must accept the ViewModel without the customer section.
                    _ = new CheckoutDialogView { DataContext = dialogVm };
                }
            }
        }
        finally
        {
            // The cleanup matches the save-as-order check: close an open drawer, detach the frame,
            // close the window if one was made, then empty the cart.
            if (shell.DrawerStack.Count > 0)
            {
                shell.CloseDrawerCommand.Execute(null);
            }

            navigation.ClearFrame();
            window?.Close();
            cartService.Clear();
        }

        return failure;
    }

    private static async Task<string?> CheckoutTransferAmountDoesNotThrowAPendingExceptionAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var cartService = services.GetRequiredService<ICartService>();

        var (window, _, _, dialog, shell, navigation, _, openResult) = await OpenCheckoutDrawerAsync(services, shellScope);
        try
        {
            if (openResult != null)
            {
                return openResult;
            }

            var composer = dialog!.Composer;
            // Without a payment account that allows transfers, the transfer path cannot be tested,
            // so the check reports that instead of passing.
            if (!composer.CanTransfer)
            {
                return "no payment account of a currency that allows transfers is configured in the real database — cannot measure the transfer path this check exists to cover";
            }

            // A new transfer line must come back with an account already chosen.
            var line = composer.AddLine(PaymentLineMethod.Transfer);
            if (line?.Account == null)
            {
                return "a transfer-capable account exists but the new transfer line took none — PaymentComposerViewModel.AddLine should have picked the first free one";
            }

            // Setting a positive amount is what is expected to give the line a QR image, which the
            // next test reads.
            line.Amount = 1m;
            if (line.Qr is not ImageSource)
            {
                return $"the line's Qr is {line.Qr ?? "null"} instead of an ImageSource — WinUiQrCodeService.Render did not draw a code for a real transfer payload";
            }

            if (!line.ShowQrCard)
            {
                return "ShowQrCard is false on the active transfer line although a QR image exists";
            }

            // A throwaway PaymentQrCard is used only to run its conversion methods on the real QR:
            // the image must be visible, the placeholder collapsed, and the image source non-null.
            var card = new PaymentQrCard { QrSource = line.Qr };
            if (card.ToVisibility(card.QrSource) != Visibility.Visible)
            {
                return "PaymentQrCard would NOT show its Image for a real QrSource";
            }

            if (card.ToUnavailableVisibility(card.QrSource) != Visibility.Collapsed)
            {
                return "PaymentQrCard would still show its disabled placeholder over a real QrSource";
            }

            if (card.ToImageSource(card.QrSource) == null)
            {
                return "PaymentQrCard.ToImageSource turned the real QR handle into null";
            }

            return null;
        }
        finally
        {
            if (shell.DrawerStack.Count > 0)
            {
                shell.CloseDrawerCommand.Execute(null);
            }

            navigation.ClearFrame();
            window?.Close();
            cartService.Clear();
        }
    }

    /// <summary>
    /// Opens the point-of-sale page in an off-screen window, adds the first sellable
    /// product to the cart and runs the checkout command until its drawer opens.
    /// `Failure` is null when the checkout dialog is on top of the drawer stack.
    /// </summary>
    private static async Task<(Window? Window, PosPage? Page, PosViewModel? ViewModel, CheckoutDialogViewModel? Dialog, ShellViewModel Shell, WinUiNavigationService Navigation, Task? Checkout, string? Failure)> OpenCheckoutDrawerAsync(IServiceProvider services, IServiceScope shellScope)
    {
        // The session is restored and a sandbox shift ensured before anything is created. On a
        // shift failure the window is null, but the shell and navigation are still returned
        // because the caller's finally uses them without a null check.
        RestoreSessionIfNeeded(services);
        var shiftFailure = await EnsureSandboxShiftAsync(services);
        if (shiftFailure != null)
        {
            return (null, null, null, null, shellScope.ServiceProvider.GetRequiredService<ShellViewModel>(), services.GetRequiredService<WinUiNavigationService>(), null, shiftFailure);
        }

        // The ShellViewModel comes from the caller's scope, so it lives as long as the caller
        // keeps that scope, and the drawer host is pointed at it so the checkout drawer lands in
        // its DrawerStack.
        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        services.GetRequiredService<ICartService>().Clear();
        var navigation = services.GetRequiredService<WinUiNavigationService>();

        var frame = new Frame();
        var window = new Window { Content = frame };
        // The window is moved well off the desktop and then activated, so the page lays out
        // without appearing on screen.
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();

        navigation.SetFrame(new FrameNavigationTarget(frame));
        navigation.NavigateTo<PosViewModel>();
        if (frame.Content is not PosPage page)
        {
            return (window, null, null, null, shell, navigation, null, "navigating to PosViewModel did not produce a PosPage");
        }

        if (!await WaitUntilAsync(() => page.ViewModel != null && page.ViewModel.Products.Count > 0, 2))
        {
            return (window, page, null, null, shell, navigation, null, "PosViewModel never loaded a product for this check to act on");
        }

        var vm = page.ViewModel;
        // As in the save-as-order check, the first product with CanSell true is used.
        var sellable = vm.Products.FirstOrDefault(p => p.CanSell);
        if (sellable == null)
        {
            return (window, page, vm, null, shell, navigation, null, $"none of the {vm.Products.Count} loaded product(s) are sellable right now — cannot open a checkout worth measuring");
        }

        var card = await WaitForSellableCardAsync(page, sellable.Product.Name);
        if (card?.AddToCartCommand == null)
        {
            return (window, page, vm, null, shell, navigation, null, "ItemsRepeater never realized a usable ProductCard for the sellable product, or its AddToCartCommand is null");
        }

        card.AddToCartCommand.Execute(card.CommandParameter);
        if (!vm.HasItems)
        {
            return (window, page, vm, null, shell, navigation, null, "adding the product to the cart did not leave HasItems true");
        }

        if (!vm.CheckoutCommand.CanExecute(null))
        {
            return (window, page, vm, null, shell, navigation, null, "CheckoutCommand.CanExecute is false with items in the cart — is there no open shift in the real database?");
        }

        // The checkout command is started but not awaited; its task is returned as Checkout, so
        // callers can still observe it after the drawer opens.
        var task = vm.CheckoutCommand.ExecuteAsync(null);
        if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || task.IsCompleted, 2))
        {
            return (window, page, vm, null, shell, navigation, task, "CheckoutCommand neither opened a drawer nor completed within the wait budget");
        }

        // Faults are checked before the drawer stack, so a thrown exception is reported by type
        // and message.
        if (task.IsFaulted)
        {
            var failure = task.Exception!.GetBaseException();
            return (window, page, vm, null, shell, navigation, task, $"CheckoutCommand threw {failure.GetType().Name}: {failure.Message}");
        }

        if (shell.DrawerStack.Count == 0)
        {
            return (window, page, vm, null, shell, navigation, task, "CheckoutCommand ran without throwing, but ShellViewModel.DrawerStack stayed empty");
        }

        var drawerStack = shell.DrawerStack;
        // The last entry of DrawerStack is the top drawer; any other ViewModel type there counts
        // as a failure.
        var dialog = drawerStack[drawerStack.Count - 1].ViewModel as CheckoutDialogViewModel;
        if (dialog == null)
        {
            return (window, page, vm, null, shell, navigation, task, "the top drawer's ViewModel is not a CheckoutDialogViewModel");
        }

        // Only this return has a null Failure, and it is the only one that carries the checkout
        // dialog.
        return (window, page, vm, dialog, shell, navigation, task, null);
    }
}
