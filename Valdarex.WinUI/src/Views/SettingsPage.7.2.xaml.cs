/*
 * Settings page code-behind that builds its XAML-defined UI and sends three management buttons to
 * the recipe, user and audit log pages through the page's hosting Frame.
 */
using Valdarex.Inventory.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.POS.Entities;
using Valdarex.POS.Data;
using Valdarex.POS.Services;
using Valdarex.Licensing.Services;
using Valdarex.Licensing.Security;
using Valdarex.Sync.Auth;
using Valdarex.Sync.Client;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.State;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.State;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;

namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
    public SettingsPage()
    {
        // Creates the controls declared in the page's XAML; it must run before anything on the
        // page can be used.
        InitializeComponent();
    }

    /// <summary>
    /// Each handler adds a new page to the Frame's navigation stack, so going back returns to
    /// settings.
    /// </summary>
    private void OnFichasManageClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(Valdarex.WinUI.Views.RecipesPage));

    private void OnUsuariosManageClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(Valdarex.WinUI.Views.UsersPage));

    private void OnAuditLogClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(Valdarex.WinUI.Views.AuditLogPage));
}
