using System;
using Valdarex.Auth.Entities;
using Valdarex.Ui.Core;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Views;

/// <summary>User management surface, built on the DataTableShell engine. Search, sort, loading skeleton, empty state and selection-driven actions come from the shell.<para>Thin view: bindings only, every rule already lives in <see cref="UsersViewModel" />.</para></summary>
public sealed partial class UsersContent : UserControl
{
    public UsersContent()
    {
        InitializeComponent();
        Table.RowElementPrepared += this.Table_RowElementPrepared;
        DataContextChanged += (_, _) => this.Bindings.Update();
    }

    public UsersViewModel? ViewModel => this.DataContext as UsersViewModel;

    private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not Border { Child: Grid grid })
        {
            return;
        }

        // Per-tab wiring of RowActionButtons: parent FindAncestor lookups fail in WinUI, so the tab hands down its own commands explicitly.
        foreach (UIElement child in grid.Children)
        {
            if (child is RowActionButtons actions)
            {
                actions.EditCommand = this.ViewModel?.EditUserCommand;
                actions.DeleteCommand = this.ViewModel?.DeleteUserCommand;
            }
        }

        // Soft-deleted users render dimmed.
        var viewModel = this.ViewModel;
        var isDeleted = viewModel is not null && args.Index >= 0 && args.Index < viewModel.Users.Count && viewModel.Users[args.Index].IsDeleted;
        args.Element.Opacity = isDeleted ? 0.5 : 1;
    }

    public static string RoleName(Role? role) => StrExtension.Localization is null ? role?.Name ?? string.Empty : RoleNames.Display(role, StrExtension.Localization);

    public static string FormatDate(DateTime value) => value.ToString("dd/MM/yy HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    public static Visibility VisibleWhen(bool isDeleted, bool wanted) => isDeleted == wanted ? Visibility.Visible : Visibility.Collapsed;
}
