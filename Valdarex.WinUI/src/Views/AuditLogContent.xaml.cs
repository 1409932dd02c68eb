/*
 * Shows the audit log table and, as the repeater prepares each row, points that row's detail
 * button at the view model's show-detail command. The view model is read from DataContext, and
 * culture-aware helpers format dates and counts.
 */
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Views.AuditLog;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using System.Globalization;

namespace Valdarex.WinUI.Views;

public sealed partial class AuditLogContent : UserControl
{
    public AuditLogContent()
    {
        InitializeComponent();

        Table.RowElementPrepared += Table_RowElementPrepared;

        // ViewModel raises no change notification, so compiled bindings through it are re-read
        // whenever DataContext is replaced.
        DataContextChanged += (_, _) => Bindings.Update();
    }

    public AuditLogViewModel? ViewModel => DataContext as AuditLogViewModel;

    private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not Border { Child: Grid rowGrid })
        {
            return;
        }

        var detailButton = FindDetailButton(rowGrid);

        if (detailButton is not null)
        {
            // Rows can be recycled, so the command is reassigned on every preparation; with no
            // view model it becomes null.
            detailButton.Command = ViewModel?.ShowDetailCommand;
        }
    }

    private static Button? FindDetailButton(Grid rowGrid)
    {
        // Only direct children are searched, and the first Button found wins.
        foreach (var child in rowGrid.Children)
        {
            if (child is Button detailButton)
            {
                return detailButton;
            }
        }

        return null;
    }

    public static string FormatDate(DateTime value)
        => value.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
    public string FormatCount(int count)
        => count.ToString(CultureInfo.CurrentCulture);
}
