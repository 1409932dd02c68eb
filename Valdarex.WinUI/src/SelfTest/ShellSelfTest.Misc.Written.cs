// Helpers and checks of the self-test that its pieces call and no piece held, written from their callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valdarex.Auth.Constants;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>The options of the probe combos whose text centring is measured; "Mg" is the one they select.</summary>
    private static readonly string[] ProbeItems = ["Mg", "Ab"];

    /// <summary>
    /// The contracts Ui.Core asks its host for and <c>AddWinUiHost</c> registers: each must resolve
    /// from the app's own container.
    /// </summary>
    private static readonly Type[] HostContracts =
    [
        typeof(Valdarex.Ui.Core.Services.IUiDispatcher),
        typeof(Valdarex.Ui.Core.Services.IApplicationHost),
        typeof(Valdarex.Ui.Core.Services.IThemeService),
        typeof(Valdarex.Ui.Core.Localization.ILocalizationService),
        typeof(Valdarex.WinUI.Navigation.IShellPresenter),
        typeof(Valdarex.Ui.Core.Services.INavigationService),
        typeof(Valdarex.Ui.Core.Services.IDrawerHost),
        typeof(Valdarex.Ui.Core.Services.IDialogService),
        typeof(Valdarex.Ui.Core.Services.Printing.IPrintService),
        typeof(Valdarex.Ui.Core.Services.IFilePicker),
        typeof(Valdarex.Ui.Core.Services.Updates.IUpdateService),
        typeof(Valdarex.Ui.Core.Services.IProductImageEncoder),
        typeof(Valdarex.Ui.Core.Services.Branding.IBusinessIconRenderer),
        typeof(Valdarex.Ui.Core.Services.Branding.IAppIconProvider),
        typeof(Valdarex.Ui.Core.Infrastructure.Instances.IInstanceLauncher),
        typeof(Valdarex.Ui.Core.Services.IQrCodeService),
        typeof(Valdarex.Ui.Core.Infrastructure.Auth.ISecretProtector),
    ];

    /// <summary>
    /// Registrations of <c>AddValdarexViewModels</c> that build no view model when resolved: the
    /// operator console's API factory hands back a function, called per server address.
    /// </summary>
    private static readonly HashSet<Type> ViewModelsNotConstructed =
    [
        typeof(Func<string, Valdarex.Ui.Core.Operator.IOperatorApi>),
    ];

    /// <summary>A command that can always run and keeps every parameter it was run with, in order.</summary>
    private sealed class RecordingCommand : ICommand
    {
        public List<object?> Received { get; } = [];

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => Received.Add(parameter);
    }

    /// <summary>
    /// The realized photo cells of a recycling <paramref name="repeater"/>: each shows a photo
    /// exactly when its own source is a picture, never what the item it held before showed.
    /// Null when every cell agrees; <paramref name="step"/> names the phase in the message.
    /// </summary>
    private static string? MisreportedSmall(ItemsRepeater repeater, string step) =>
        new PhotoCellRun { repeater = repeater }.CheckCells(step);

    /// <summary>
    /// The date field's caption and the picker's own text are never up together: the picker draws
    /// no header of its own over the caption, and while the caption rests inside the box the
    /// picker paints no hint. Null when that holds at <paramref name="step"/>.
    /// </summary>
    private static string? RestingState(string step, CalendarDatePicker part)
    {
        if (part.Header is not null
            || FindNamedElement(part, "HeaderContentPresenter") is { Visibility: Visibility.Visible, ActualHeight: > 0 })
            return $"[{step}] the picker draws a header of its own besides the field's caption";
        var field = FindAncestor<FormDatePicker>(part);
        var hint = FindAllDescendants<TextBlock>(part).FirstOrDefault(t => t.Name == "DateText");
        if (field is null || hint is null)
            return $"[{step}] the picker is not a FormDatePicker's part with a DateText";
        var hintUp = hint.Opacity > 0 && !string.IsNullOrWhiteSpace(hint.Text.Trim('\u200B'));
        if (field.HasLabel && !field.IsFloating && hintUp)
            return $"[{step}] the caption rests inside the box while the picker paints \"{hint.Text}\"";
        return null;
    }

    /// <summary>
    /// Productos' Editar: the row's edit command opens the product drawer in edit mode, in a
    /// <see cref="ProductDialogView"/>, filled with that row's product.
    /// </summary>
    private static async Task<string?> ProductsEditCommandOpensADrawerAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var shellScope = services.CreateScope();
        var (window, page, shell, navigation, failure) = await MountRealProductsPageAsync(services, shellScope);
        Task? command = null;
        try
        {
            if (failure is not null)
                return failure;
            var row = page.ViewModel.Products[0];
            command = page.ViewModel.EditProductCommand.ExecuteAsync(row);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Any(d => d.ViewModel is ProductDialogViewModel) || command.IsCompleted, 2))
                return "EditProductCommand neither opened a drawer nor completed";
            if (command.IsFaulted)
                return $"EditProductCommand threw {command.Exception!.GetBaseException().Message}";
            var drawer = shell.DrawerStack.FirstOrDefault(d => d.ViewModel is ProductDialogViewModel);
            if (drawer is null)
                return "EditProductCommand finished without leaving a product drawer on the DrawerStack";
            if (drawer.View is not ProductDialogView)
                return "the product drawer's view is not a ProductDialogView";
            var dialog = (ProductDialogViewModel)drawer.ViewModel;
            if (!dialog.IsEdit)
                return "the drawer opened as a new product, not as an edit of the row";
            return dialog.Name == row.Product.Name
                ? null
                : $"the drawer edits \"{dialog.Name}\", the row is \"{row.Product.Name}\"";
        }
        finally
        {
            await CloseDrawersAsync(shell, command);
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// <summary>
    /// The purchase editor's two add buttons: adding a line opens the line drawer and adding an
    /// expense the expense drawer, each alone on the stack with its own view, and closing the
    /// drawer ends the command.
    /// </summary>
    private static async Task<string?> PurchasesAddItemAndAddExpenseOpenTheRightDrawersAsync(IServiceProvider services)
    {
        var (fixture, error) = await MountRealPurchasesEditorAsync(services);
        try
        {
            if (error is not null)
                return error;
            var shell = fixture!.Shell!;
            var editor = fixture.Editor!;
            var adds = new (string Name, IAsyncRelayCommand Command, Type ViewModel, Type View)[]
            {
                ("Agregar producto", editor.OpenAddItemDialogCommand, typeof(PackageItemFormDialogViewModel), typeof(PackageItemFormDialogView)),
                ("Agregar gasto", editor.OpenAddExpenseDialogCommand, typeof(PackageExpenseDialogViewModel), typeof(PackageExpenseDialogView)),
            };
            foreach (var (name, add, viewModel, view) in adds)
            {
                var task = add.ExecuteAsync(null);
                if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || task.IsCompleted, 2))
                    return $"{name} neither opened a drawer nor completed";
                if (task.IsFaulted)
                    return $"{name} threw {task.Exception!.GetBaseException().Message}";
                if (shell.DrawerStack.Count != 1)
                    return $"{name} left {shell.DrawerStack.Count} drawer(s) on the stack, expected 1";
                var entry = shell.DrawerStack[0];
                if (!viewModel.IsInstanceOfType(entry.ViewModel))
                    return $"{name} opened a {entry.ViewModel?.GetType().Name ?? "null"} drawer, not a {viewModel.Name}";
                if (!view.IsInstanceOfType(entry.View))
                    return $"{name}'s drawer shows a {entry.View?.GetType().Name ?? "null"}, not a {view.Name}";
                await CloseDrawersAsync(shell, task);
                if (!task.IsCompleted)
                    return $"closing the {name} drawer did not end its command";
            }

            return null;
        }
        finally
        {
            await CleanUpPurchasesEditorFixtureAsync(fixture);
        }
    }

    /// <summary>
    /// The Usuarios table: in every realized row the user's name and e-mail are both painted and
    /// neither is drawn over the other.
    /// </summary>
    private static async Task<string?> UsersTableNameAndEmailDoNotOverlapAsync(IServiceProvider services)
    {
        var (window, page, navigation, error) = await MountRealUsersTabAsync(services);
        try
        {
            if (error is not null)
                return error;
            if (FindNamedElement(page, "UsersContentHost") is not UsersContent content)
                return "the Usuarios tab hosts no UsersContent";
            var users = content.ViewModel.Users;
            var repeater = FindDescendants<DataTableShell>(content).FirstOrDefault()?.RowsRepeater;
            if (repeater is null || !await WaitUntilAsync(() => repeater.TryGetElement(0) is not null, 2))
                return "the Usuarios table realized no row";
            content.UpdateLayout();
            var measured = 0;
            for (var i = 0; i < users.Count; i++)
            {
                if (repeater.TryGetElement(i) is not FrameworkElement row)
                    continue;
                var texts = FindAllDescendants<TextBlock>(row).Where(t => t.ActualWidth > 0 && IsShown(t, row)).ToList();
                var name = texts.FirstOrDefault(t => t.Text == users[i].Name);
                var email = texts.FirstOrDefault(t => t.Text == users[i].Email);
                if (name is null || email is null)
                    return $"the row of {users[i].Email} does not paint both the name and the e-mail";
                var a = BoundsIn(name, row);
                var b = BoundsIn(email, row);
                if (a.Left < b.Right - 0.5 && b.Left < a.Right - 0.5 && a.Top < b.Bottom - 0.5 && b.Top < a.Bottom - 0.5)
                    return $"in the row of {users[i].Email} the name ({a.Left:0.#}..{a.Right:0.#}) and the e-mail ({b.Left:0.#}..{b.Right:0.#}) overlap";
                measured++;
            }

            return measured > 0 ? null : "no user row was realized to measure";
        }
        finally
        {
            CloseSettingsPage(window, navigation);
        }
    }

    /// <summary>
    /// The roles drawer, on its selected role, lists the whole permission catalog in order down to
    /// its last key under a translated label; the Administrator, who holds every permission, has
    /// that last one ticked.
    /// </summary>
    private static async Task<string?> RolesDrawerReachesTheLastPermissionAsync(RolesDialogViewModel dialog)
    {
        if (!await WaitUntilAsync(() => dialog.PermissionRows.Count > 0, 2))
            return "the roles drawer lists no permission for the selected role";
        var keys = dialog.PermissionRows.Select(r => r.Key).ToList();
        var missing = PermissionKeys.All.Except(keys).ToList();
        if (missing.Count > 0)
            return "the permission checklist stops short of the catalog: it lacks " + string.Join(", ", missing);
        var last = dialog.PermissionRows[^1];
        if (last.Key != PermissionKeys.All[^1])
            return $"the checklist ends at {last.Key}, not at the catalog's last permission {PermissionKeys.All[^1]}";
        if (last.Label.StartsWith("Str_", StringComparison.Ordinal))
            return $"the last permission reads its key \"{last.Label}\"";
        if (dialog.SelectedRole?.Role.Name == SystemRoles.Administrator && !last.IsChecked)
            return "the Administrator does not hold the last permission";
        return null;
    }
}
