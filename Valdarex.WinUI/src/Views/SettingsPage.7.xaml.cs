/*
 * Settings page code-behind: it builds the settings view model, reapplies the form language on
 * each navigation, and handles two footer taps. Each tap opens a save/cancel dialog that holds a
 * numeric picker. On save, the handler writes an override to EntitlementOverrideStore, signals the
 * status bar, and then refreshes entitlements, in that order. A second partial part exposes a
 * read-only navigation flag.
 */
using Valdarex.Ui.Core.Settings;
using Valdarex.Ui.Core.Theme;
using Valdarex.Ui.Core.Views;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Converters;
using Valdarex.WinUI.Setup;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System;

namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
    public SettingsPage()
    {
        // The view model gets the page's Root and the current auth session when the page is
        // constructed.
        ViewModel = new SettingsViewModel(Root, AuthSessionManager.Current);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The language is applied after base navigation, on every visit, so a reused cached page
        // also picks up a changed language.
        WinUiRecipesFormMapper.ApplyFormLanguage(Root, AppLocalization.Language);
    }

    /// <summary>Pie de página: «Atención» → punto (ej. 3, 3.1).</summary>
    private async void AttentionVersion_Tapped(object? sender, TappedRoutedEventArgs e)
    {
        // A ContentDialog needs a XamlRoot, so the main window's content is used when it has one;
        // otherwise the page's own Root hosts the dialog.
        if (App.MainWindow?.RootContent is not FrameworkElement { XamlRoot: { } } host)
        {
            host = Root;
        }

        var xamlRoot = host.XamlRoot;
        var local = AppLocalization.CreateLanguageService();
        // The picker starts on the stored override and offers the catalog's default points.
        var picker = new NumericPointPickerControl(
            AttentionPointCatalog.DefaultPoints,
            EntitlementOverrideStore.GetAttentionPointOverride(),
            local.Get("settings.pinned_limit_pick_title"),
            local.Get("common.cancel"),
            local.Get("common.save"));

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = local.Get("settings.pinned_limit_pick_title"),
            PrimaryButtonText = local.Get("common.save"),
            CloseButtonText = local.Get("common.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            Content = picker,
            MinWidth = 360
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The default point is stored as null, compared without regard to case, so choosing it
        // clears the override instead of saving a copy.
        var point = Valdarex.Recipes.RecipeAttentionPoint.Normalize(picker.SelectedPoint);
        EntitlementOverrideStore.SetAttentionPointOverride(
            string.Equals(point, AttentionPointCatalog.DefaultPoint, StringComparison.OrdinalIgnoreCase) ? null : point);
        StatusBarTopnMessage.NotifyChanged();
        await App.RefreshEntitlementsIfLicensedAsync();
    }

    private async void PinnedLimitTapped(object? sender, TappedRoutedEventArgs e)
    {
        // When the view model disallows editing, the tap does nothing and no dialog opens.
        if (!ViewModel.CanEditPinnedLimit)
        {
            return;
        }

        if (App.MainWindow?.RootContent is not FrameworkElement { XamlRoot: { } } host)
        {
            host = Root;
        }

        var xamlRoot = host.XamlRoot;
        var local = AppLocalization.CreateLanguageService();
        // This is null when no snapshot resolves, in which case the picker opens with no
        // preselected value.
        var effective = EntitlementOverrideStore.TryResolveSnapshot()?.Limits.PinnedProductsMax;
        var picker = new NumericPointPickerControl(
            ViewModel.PinnedLimitPresets,
            effective,
            local.Get("settings.pinned_limit_pick_title"),
            local.Get("common.cancel"),
            local.Get("common.save"));

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = local.Get("settings.pinned_limit_pick_title"),
            PrimaryButtonText = local.Get("common.save"),
            CloseButtonText = local.Get("common.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            Content = picker,
            MinWidth = 320
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var limit = picker.SelectedPoint;
        // Only a positive choice is saved; 25 saves 25, while 0 or no selection clears the
        // override.
        EntitlementOverrideStore.SetPinnedProductsMaxOverride(
            limit.HasValue && limit.Value > 0 ? limit.Value : null);
        StatusBarTopnMessage.NotifyChanged();
        await App.RefreshEntitlementsIfLicensedAsync();
    }
}

public sealed partial class SettingsPage
{
    /// <summary>
    /// This mirrors the base page's ReusedNavigationCachedPage flag without changing it.
    /// </summary>
    public bool Diag_ReusedNavigationCachedPage => ReusedNavigationCachedPage;
}
