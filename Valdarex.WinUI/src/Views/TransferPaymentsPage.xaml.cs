/*
 * Code-behind for the report page. The view-model is read from DataContext. On navigation the page
 * refreshes its compiled bindings and starts a load that is not awaited. Static helpers called
 * from the markup turn the total text and each row's state flags into a visibility and theme
 * brushes.
 */
using System.Threading.Tasks;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Desktop Transfer Payments report.
///
/// Browses recorded transfer payments across every sale — within a date
/// range, with optional state and target-account filters, the collected
/// total, and a link out to each parent sale.
/// </summary>
public sealed partial class TransferPaymentsPage : ViewModelPage
{
    /// <summary>
    /// The active view-model. Pinned to the concrete type so the generated
    /// <c>{x:Bind ViewModel.*}</c> markup resolves.
    /// </summary>
    public TransferPaymentsViewModel? ViewModel => DataContext as TransferPaymentsViewModel;

    public TransferPaymentsPage()
    {
        this.InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Populate the bindings and start the initial load.
        Bindings.Update();
        // Not awaited, so navigation completes before data arrives; LoadAsync refreshes the
        // bindings itself when loading ends.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // With no view-model in DataContext, nothing loads and the bindings keep their first
        // values.
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        // Re-evaluates every compiled binding after loading, picking up values InitializeAsync
        // set.
        Bindings.Update();
    }

    // The total-text line collapses (vs. an empty text row) when the report
    // carries no total.
    public static Visibility HasText(string? text) =>
        string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    // Transfer state colour. A cancelled payment reads danger; a pending one
    // reads warning; anything else reads success. Cancelled takes precedence
    // over pending.
    private static string ChipKind(bool isPending, bool isCancelled)
    {
        if (isCancelled) return "Danger";
        return isPending ? "Warning" : "Success";
    }

    /// <summary>
    /// Builds the key from ChipKind; for example, pending and not cancelled gives
    /// "WarningLightBrush".
    /// </summary>
    public static Brush StateBackground(bool isPending, bool isCancelled) =>
        Resource(ChipKind(isPending, isCancelled) + "LightBrush");

    public static Brush StateForeground(bool isPending, bool isCancelled) =>
        Resource(ChipKind(isPending, isCancelled) + "DarkBrush");

    /// <summary>
    /// The key must exist in the application resources as a Brush, or the lookup or the cast
    /// throws.
    /// </summary>
    private static Brush Resource(string key) =>
        (Brush)Application.Current.Resources[key];
}
