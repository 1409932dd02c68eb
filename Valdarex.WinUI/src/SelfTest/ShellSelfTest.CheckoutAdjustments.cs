using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Controls;
using Valdarex.WinUI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Pruebas de la interfaz en marcha: dispara los comandos como hace un clic real y comprueba lo
/// que ocurre en pantalla.
/// </summary>
public static partial class ShellSelfTest
{
    private static async Task AddCheckoutAdjustmentChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("pos.checkout-segmented-selector-marks-exactly-one-segment",
            () => CheckoutSegmentedMarksExactlyOneAsync(services));

        await checkAsync("pos.checkout-transfer-line-has-no-use-total-button",
            () => CheckoutTransferHasNoUseTotalAsync(services));

        await checkAsync("pos.checkout-qr-fills-its-card-and-has-no-title",
            () => CheckoutQrFillsItsCardAsync(services));

        await checkAsync("pos.checkout-footer-buttons-split-the-width-in-half",
            () => CheckoutFooterHalvesAsync(services, narrow: false));
        await checkAsync("pos.checkout-footer-buttons-split-the-width-in-half-at-a-reduced-drawer-width",
            () => CheckoutFooterHalvesAsync(services, narrow: true));
        await checkAsync("orders.payment-footer-buttons-split-the-width-in-half",
            () => OrderPaymentFooterHalvesAsync(services, narrow: false));
        await checkAsync("orders.payment-footer-buttons-split-the-width-in-half-at-a-reduced-drawer-width",
            () => OrderPaymentFooterHalvesAsync(services, narrow: true));

        await checkAsync("pos.checkout-add-payment-adds-a-line-without-a-menu",
            () => CheckoutAddPaymentAddsALineAsync(services));

        await checkAsync("pos.cart-checkout-and-save-as-order-fill-the-panel-width",
            () => CartButtonsFillThePanelAsync(services));
    }

    // ----------------------------------------------------------- cobrar: dos líneas de pago

    /// <summary>Los segmentos de Efectivo / Transferencia que hay marcados.</summary>
    private static List<ToggleButton> CheckedSegments(PaymentMethodLine line)
        => SegmentsOf(line).Where(b => b.IsChecked == true).ToList();

    /// <summary>true si el selector dibuja el segmento como el elegido (el relleno del color de
    /// marca) y no como uno más.</summary>
    private static bool PaintedAsChosen(ToggleButton segment)
    {
        Border? root = FindAllDescendants<Border>(segment).FirstOrDefault(b => b.Name == "RootBorder");
        Microsoft.UI.Xaml.Media.SolidColorBrush? primary
            = Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBrush"] as Microsoft.UI.Xaml.Media.SolidColorBrush;

        return root?.Background is Microsoft.UI.Xaml.Media.SolidColorBrush fill
            && primary is not null
            && fill.Color == primary.Color;
    }

    private static string DescribeMarks(PaymentMethodLine line)
        => string.Join(", ", SegmentsOf(line).Select(b =>
            $"\"{TextOfSegment(b)}\"={(b.IsChecked == true ? "checked" : "unchecked")}/{(PaintedAsChosen(b) ? "painted chosen" : "painted soft")}"));

    /// <summary>
    /// En el cobro sólo puede quedar marcado un segmento del selector de método. Se monta un cobro de
    /// verdad con <see cref="MountCheckoutAsync"/>, se pulsa el segmento de transferencia dos veces por
    /// su par de automatización, como un clic real, y después se cambia el método desde el ViewModel;
    /// en cada paso se comprueba que el modelo, el marcado y la pintura coinciden en un único segmento.
    /// </summary>
    private static async Task<string?> CheckoutSegmentedMarksExactlyOneAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string missing) = await MountCheckoutAsync(services, shellScope,
            heightPx: 900, widthPx: 1000);

        if (mounted is null)
            return missing;

        try
        {
            Valdarex.Ui.Core.Localization.ILocalizationService loc = services.GetRequiredService<Valdarex.Ui.Core.Localization.ILocalizationService>();
            Valdarex.Ui.Core.Controls.PaymentComposerViewModel composer = mounted.Composer;

            Synthetic rates = SyntheticCurrencies(240m, usdTransfers: false, cupTransfers: true);
            composer.Initialize(
                total: 6208m,
                currencies: [rates.Cup, rates.Usd, rates.Eur],
                ratesToBase: rates.Rates,
                paymentAccounts: rates.Accounts);
            await SettleLayoutAsync(mounted);

            Valdarex.Ui.Core.Controls.PaymentLine line = composer.Lines[0];
            PaymentMethodLine control = RealizedLines(mounted.Body)[0];

            Func<string, Valdarex.Ui.Core.Controls.PaymentLineMethod, string?> tick = (moment, method)
                =>
                {
                    PaymentLineMethod model = composer.Lines[0].Method;
                    int modelChecked = (model == PaymentLineMethod.Cash ? 1 : 0)
                        + (model == PaymentLineMethod.Transfer ? 1 : 0);

                    List<ToggleButton> shown = CheckedSegments(control);
                    int painted = SegmentsOf(control).Count(PaintedAsChosen);

                    if (model != method || modelChecked != 1)
                        return $"{moment}: ViewModel.Method is {model} with {modelChecked} segment(s) checked, expected {method} with exactly 1";

                    if (shown.Count != 1)
                        return $"{moment}: {shown.Count} segments are checked on screen ({DescribeMarks(control)}), expected exactly 1";

                    // A segment stands for the method it was built from (its Tag); the transfer one reads the account's alias.
                    if (!Equals(shown[0].Tag, method))
                        return $"{moment}: the checked segment reads \"{TextOfSegment(shown[0])}\" on screen while the model says {method} (\"{MethodLabel(loc, method)}\")";

                    if (painted != 1)
                        return $"{moment}: {painted} segments are painted as chosen ({DescribeMarks(control)}), expected exactly 1";

                    return null;
                };

            if (tick("on opening", PaymentLineMethod.Cash) is { } openMark)
                return openMark;

            ToggleButton transfer = SegmentsOf(control).First(b => Equals(b.Tag, PaymentLineMethod.Transfer));

            // Primera pulsación, como un clic real.
            if (!PressSegment(transfer))
                return "no automation peer on the Transfer segment";

            await SettleLayoutAsync(mounted);
            if (tick("after pressing Transfer", PaymentLineMethod.Transfer) is { } afterFirst)
                return afterFirst;

            // Segunda pulsación sobre el segmento ya elegido.
            if (!PressSegment(transfer))
                return "no automation peer on the Transfer segment (second press)";

            await SettleLayoutAsync(mounted);
            if (tick("after pressing the already chosen Transfer", PaymentLineMethod.Transfer) is { } afterSecond)
                return afterSecond;

            // Ahora el cambio llega desde el ViewModel.
            line.Method = PaymentLineMethod.Cash;
            await SettleLayoutAsync(mounted);

            return tick("after the ViewModel set Cash", PaymentLineMethod.Cash);
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    // ------------------------------------------------------------- cobrar: sin botón, con QR

    /// <summary>«Usar el total» no debe existir en la línea de la transferencia: se monta un cobro de
    /// verdad con <see cref="MountCheckoutAsync"/>, se le añade una línea de transferencia y se
    /// comprueba que su tarjeta no lleva ningún botón con ese texto, ni visible ni oculto.</summary>
    private static async Task<string?> CheckoutTransferHasNoUseTotalAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string missing) = await MountCheckoutAsync(services, shellScope,
            heightPx: 900, widthPx: 1000);

        if (mounted is null)
            return missing;

        try
        {
            Valdarex.Ui.Core.Controls.PaymentComposerViewModel composer = mounted.Composer;

            Synthetic rates = SyntheticCurrencies(240m, usdTransfers: false, cupTransfers: true);
            composer.Initialize(
                total: 6208m,
                currencies: [rates.Cup, rates.Usd, rates.Eur],
                ratesToBase: rates.Rates,
                paymentAccounts: rates.Accounts);

            composer.AddLine(PaymentLineMethod.Transfer);
            await SettleLayoutAsync(mounted);

            List<PaymentMethodLine> lines = RealizedLines(mounted.Body);

            List<Button> useTotalDrawn = FindAllDescendants<Button>(lines[1].Card)
                .Where(b => FindTexts(b).Any(t => t is "Usar el total" or "Use total"))
                .ToList();

            if (useTotalDrawn.Count != 0)
            {
                string shown = string.Join(", ", useTotalDrawn.Select(b => IsShown(b) ? "shown" : "hidden"));
                return $"the transfer line still has {useTotalDrawn.Count} \"use total\" button(s) [{shown}]";
            }

            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>La tarjeta del QR de una línea de transferencia no lleva título, y su código es
    /// cuadrado y ocupa al menos el 60 % del ancho útil de la tarjeta (descontados 14 DIP a cada
    /// lado).</summary>
    private static async Task<string?> CheckoutQrFillsItsCardAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string missing) = await MountCheckoutAsync(services, shellScope,
            heightPx: 900, widthPx: 1000);

        if (mounted is null)
            return missing;

        try
        {
            Valdarex.Ui.Core.Controls.PaymentComposerViewModel composer = mounted.Composer;

            Synthetic rates = SyntheticCurrencies(240m, usdTransfers: false, cupTransfers: true);
            composer.Initialize(
                total: 6208m,
                currencies: [rates.Cup, rates.Usd, rates.Eur],
                ratesToBase: rates.Rates,
                paymentAccounts: rates.Accounts);

            composer.AddLine(PaymentLineMethod.Transfer);
            await SettleLayoutAsync(mounted);

            List<PaymentMethodLine> lines = RealizedLines(mounted.Body);
            if (lines[1].QrPart is not Valdarex.WinUI.Controls.PaymentQrCard card || !IsShown(card))
                return "the active transfer line shows no QR card";

            var leftovers = new List<string>();

            string? title = FindTexts(card).FirstOrDefault(t => t is "Código QR" or "QR code");
            if (title is not null)
                leftovers.Add($"the card still carries the title \"{title}\"");

            Image? image = FindAllDescendants<Image>(card).FirstOrDefault(IsShown);
            if (image is null)
                return "the QR card shows no image";

            Border? plate = FindAncestor<Border>(image);
            if (plate is null)
                return "the QR image has no plate";

            // Se descuentan 14 DIP a cada lado de la tarjeta antes de medir el porcentaje.
            double usable = card.ActualWidth - (2 * 14d);

            double widthRatio = plate.ActualWidth / usable;
            if (widthRatio < 0.60d)
                leftovers.Add($"the QR plate is {Fmt(plate.ActualWidth)} DIP wide of {Fmt(usable)} usable in the card ({Fmt(widthRatio * 100d)} %, expected at least 60 %)");

            if (Math.Abs(plate.ActualWidth - plate.ActualHeight) > 1d)
                leftovers.Add($"the QR plate is {Fmt(plate.ActualWidth)} x {Fmt(plate.ActualHeight)}: not square");

            return leftovers.Count == 0 ? null : string.Join(" | ", leftovers);
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    // --------------------------------------------------------- los botones del fondo del cajón

    /// <summary>
    /// Los dos botones del fondo del cajón (<c>DialogActionRow</c>) se reparten el ancho a media fila
    /// cada uno: el mismo ancho con un DIP de holgura, y entre los dos no dejan sin usar más de 16 DIP
    /// de la fila ni se solapan.
    /// </summary>
    private static string? FooterHalves(FrameworkElement view)
    {
        DialogActionRow? row = FindAllDescendants<DialogActionRow>(view).FirstOrDefault(IsShown);
        if (row is null)
            return "no DialogActionRow on screen";

        // Las posiciones en la fila, no el orden del árbol.
        List<Button> left = FindAllDescendants<Button>(row)
            .Where(IsShown)
            .OrderBy(b => b.TransformToVisual(row).TransformPoint(new Point(0, 0)).X)
            .ToList();

        if (left.Count != 2)
            return $"the footer shows {left.Count} buttons, expected 2";

        Button first = left[0];
        Button second = left[1];

        double leftover = row.ActualWidth - first.ActualWidth - second.ActualWidth;

        var problems = new List<string>();

        if (Math.Abs(first.ActualWidth - second.ActualWidth) > 1d)
            problems.Add($"Cancel is {Fmt(first.ActualWidth)} DIP wide and Confirm {Fmt(second.ActualWidth)} (row {Fmt(row.ActualWidth)})");

        if (leftover < 0 || leftover > 16)
            problems.Add($"the two buttons leave {Fmt(leftover)} DIP of the {Fmt(row.ActualWidth)} DIP row unused or overlapping");

        return problems.Count == 0 ? null : string.Join("; ", problems);
    }

    /// <summary>El cobro, montado con <see cref="MountCheckoutAsync"/>; con <paramref name="narrow"/>
    /// se le baja además el ancho de la vista al del cajón reducido: la fila del fondo tiene que
    /// seguir repartida también ahí.</summary>
    private static async Task<string?> CheckoutFooterHalvesAsync(IServiceProvider services, bool narrow)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string missing) = await MountCheckoutAsync(services, shellScope,
            heightPx: narrow ? 800 : 900, widthPx: 900);

        if (mounted is null)
            return missing;

        try
        {
            if (narrow)
                mounted.View.Width = ReducedDrawerWidth;

            await SettleLayoutAsync(mounted);

            return FooterHalves(mounted.View);
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }

    /// <summary>La vista de cobro de una orden, abierta por la ruta real: el comando de cobro sobre
    /// una orden temporal del repositorio, que se borra al acabar. La vista se mide dentro de un
    /// <c>DrawerHost</c> de verdad en una ventana propia; con <paramref name="narrow"/>, al ancho del
    /// cajón reducido.</summary>
    private static async Task<string?> OrderPaymentFooterHalvesAsync(IServiceProvider services, bool narrow)
    {
        using IServiceScope shellScope = services.CreateScope();
        (Microsoft.UI.Xaml.Window? window, global::Microsoft.UI.Xaml.Controls.Frame? frame,
         Valdarex.WinUI.Views.OrdersPage? page, Valdarex.Ui.Core.Shell.ShellViewModel shell,
         Valdarex.WinUI.Navigation.WinUiNavigationService? navigation, IServiceScope? repoScope,
         Valdarex.Catalog.Abstractions.ICustomerRepository customerRepo,
         (Valdarex.POS.Abstractions.ISaleRepository saleRepo, Valdarex.Catalog.Entities.Customer customer,
          Valdarex.POS.Entities.Sale job, string? missing)) =
            await MountRealOrdersPageWithTempJobAsync(services, shellScope);

        Microsoft.UI.Xaml.Window? host = null;

        try
        {
            if (missing is not null)
                return missing;

            Valdarex.Ui.Core.Views.Orders.OrdersViewModel vm = page!.ViewModel;

            Valdarex.Ui.Core.Views.Orders.SaleRow row = vm.Rows.First(r => r.Id == job.Id);
            System.Threading.Tasks.Task take = vm.TakePaymentCommand.ExecuteAsync(row);

            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || take.IsCompleted, 2))
                return "TakePaymentCommand neither opened a drawer nor completed";

            if (shell.DrawerStack.Count == 0)
                return "TakePaymentCommand left the drawer stack empty (is a shift open?)";

            System.Collections.ObjectModel.ObservableCollection<Valdarex.Ui.Core.Shell.DrawerEntry> stack = shell.DrawerStack;

            object? top = stack[stack.Count - 1].View;
            Valdarex.WinUI.Views.OrderPaymentDialogView? view = top as Valdarex.WinUI.Views.OrderPaymentDialogView;

            if (view is null)
                return "the top drawer is not an OrderPaymentDialogView";

            var gate = new Valdarex.WinUI.Controls.DrawerHost { Stack = shell.DrawerStack, IsOpen = true };
            host = new Microsoft.UI.Xaml.Window
            {
                Content = gate,
            };

            // La ventana se coloca fuera de pantalla.
            host.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            host.AppWindow.Resize(new Windows.Graphics.SizeInt32(narrow ? 800 : 900, 900));
            host.Activate();

            if (!await WaitUntilAsync(() => view.XamlRoot is not null && view.ActualHeight > 0, 2))
                return "the payment view never got a layout inside a real DrawerHost";

            if (narrow)
                view.Width = ReducedDrawerWidth;

            // Se deja asentar y se remide sólo al final.
            await System.Threading.Tasks.Task.Delay(250);
            view.UpdateLayout();
            await System.Threading.Tasks.Task.Delay(100);

            return FooterHalves(view);
        }
        finally
        {
            host?.Close();
            await CleanUpTempJobAsync(saleRepo, customerRepo, job, customer);
            repoScope?.Dispose();

            // El cobro pudo dejar su cajón abierto.
            if (shell.DrawerStack.Count > 0)
                await CloseAllDrawersAsync(shell);

            navigation?.ClearFrame();
            window?.Close();
        }
    }

    // ------------------------------------------------- cobrar: «+ Agregar pago» sin menú ninguno

    /// <summary>
    /// «+ Agregar pago» se ajusta a su texto en el borde derecho y, al pulsarlo, añade directamente
    /// una línea de efectivo en la moneda base sin abrir ningún menú; esa línea se puede pasar después
    /// a transferencia. Sin cuentas de transferencia el botón sigue ofrecido.
    /// </summary>
    private static async Task<string?> CheckoutAddPaymentAddsALineAsync(IServiceProvider services)
    {
        using IServiceScope shellScope = services.CreateScope();
        (MountedCheckout? mounted, string missing) = await MountCheckoutAsync(services, shellScope,
            heightPx: 900, widthPx: 1000);

        if (mounted is null)
            return missing;

        try
        {
            Valdarex.Ui.Core.Controls.PaymentComposerViewModel composer = mounted.Composer;
            Valdarex.Ui.Core.Localization.ILocalizationService loc = services.GetRequiredService<Valdarex.Ui.Core.Localization.ILocalizationService>();

            Synthetic rates = SyntheticCurrencies(240m, usdTransfers: false, cupTransfers: true);
            composer.Initialize(
                total: 6208m,
                currencies: [rates.Cup, rates.Usd, rates.Eur],
                ratesToBase: rates.Rates,
                paymentAccounts: rates.Accounts);
            await SettleLayoutAsync(mounted);

            if (mounted.Body.AddButton is not Button add)
                return "\"+ Agregar pago\" is not a Button";

            if (!IsShown(add))
                return "\"+ Agregar pago\" is not on screen";

            if (add.ActualWidth > mounted.Body.ActualWidth * 0.6)
                return $"\"+ Agregar pago\" is {add.ActualWidth:0} px wide in a {mounted.Body.ActualWidth:0} px body: it should hug its text";

            if (add.HorizontalAlignment != HorizontalAlignment.Right)
                return "\"+ Agregar pago\" is not right-aligned";

            // Sin menú: el botón añade la línea directamente.
            if (add.Flyout is not null)
                return $"\"+ Agregar pago\" still has a {add.Flyout.GetType().Name} attached: it asks which method before adding";

            if (FrameworkElementAutomationPeer.FromElement(add) is not ButtonAutomationPeer addPeer)
                return "no automation peer on \"+ Agregar pago\"";

            addPeer.Invoke();
            await SettleLayoutAsync(mounted);

            if (composer.Lines.Count != 2)
                return $"invoking \"+ Agregar pago\" left {composer.Lines.Count} line(s), expected 2 (it did not add one on its own)";

            Valdarex.Ui.Core.Controls.PaymentLine added = composer.Lines[1];
            if (!added.IsCash || added.CurrencyId != rates.Cup.Id)
                return $"the added line is {added.CurrencyCode}/{added.Method}, expected cash in the base currency";

            List<PaymentMethodLine> lines = RealizedLines(mounted.Body);
            if (lines.Count != 2)
                return $"{lines.Count} line control(s) realized, expected 2";

            // Efectivo por defecto: la segunda línea se cambia a Transferencia y tiene que poderse.
            ToggleButton? transfer = SegmentsOf(lines[1])
                .FirstOrDefault(b => Equals(b.Tag, PaymentLineMethod.Transfer));

            if (transfer is null)
                return "the added line's selector has no Transfer segment";

            if (!PressSegment(transfer))
                return "no automation peer on the new line's Transfer segment";

            await SettleLayoutAsync(mounted);

            if (!added.IsTransfer)
                return "switching the new line to Transfer afterwards did not work";

            // Sin ninguna cuenta de transferencia el botón sigue ofrecido: añade efectivo.
            Synthetic noTransfer = SyntheticCurrencies(240m, usdTransfers: false, cupTransfers: false);
            composer.Initialize(
                total: 6208m,
                currencies: [noTransfer.Cup, noTransfer.Usd, noTransfer.Eur],
                ratesToBase: noTransfer.Rates,
                paymentAccounts: noTransfer.Accounts);
            await SettleLayoutAsync(mounted);

            if (!IsShown(mounted.Body.AddButton))
                return "\"+ Agregar pago\" disappears when no account can take a transfer";

            return null;
        }
        finally
        {
            await mounted.CloseAsync();
        }
    }
}
