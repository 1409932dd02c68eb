/*
 * Code-behind that keeps the header columns aligned with the scrolled rows, and loads the view
 * model after navigation.
 */
namespace Valdarex.WinUI.Views;

using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

/// <summary>Desglose diario: columnas por día × filas de datos.
/// El ScrollViewer de cabecera sigue el desplazamiento horizontal del de las filas.</summary>
public sealed partial class SalesByDayPage : ViewModelPage
{
    public SalesByDayPage()
    {
        InitializeComponent();
        // On every rows view change the header jumps, with animation disabled, to the rows'
        // horizontal offset.
        RowsScroller.ViewChanged += (_, _) =>
            HeaderScroller.ChangeView(RowsScroller.HorizontalOffset, null, null, true);
    }

    public SalesByDayViewModel? ViewModel => DataContext as SalesByDayViewModel;

    /// <summary>
    /// Static helper called from the XAML x:Bind templates to right-align cells flagged Right.
    /// </summary>
    public static TextAlignment Align(bool right) =>
        right ? TextAlignment.Right : TextAlignment.Left;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Refreshes bindings against the current DataContext, then starts loading without
        // awaiting.
        Bindings.Update();
        _ = LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // If the DataContext is not a SalesByDayViewModel, nothing loads.
        if (ViewModel is null)
        {
            return;
        }

        await ViewModel.InitializeAsync();
        // Refreshes bindings again so they show the initialized data.
        Bindings.Update();
    }
}
