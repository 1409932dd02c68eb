/*
 * Checks that the settings screen's business fields survive a save and a reopen, and how the cost
 * sheet figures are validated before anything is stored. It also covers a blank business name
 * keeping the stored one, and the customers switch governing the orders switch. Saving also
 * applies the theme and language to IThemeService and ILocalizationService at once. A refused save
 * moves the screen to the fichas tab and leaves the stored business untouched. The tests show this
 * by reopening the screen and finding the install's name, Bodega Sol.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Xunit;

namespace Valdarex.Tests.Screens.Settings;

/// <summary>The business settings the settings screen loads and saves.</summary>
public sealed class BusinessSettingsTests : IAsyncLifetime
{
    private readonly SettingsScreensHost _host = new();

    public async Task InitializeAsync() => await _host.InstallAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Fact]
    public async Task What_is_saved_is_what_the_screen_shows_when_it_opens_again()
    {
        var screen = await _host.OpenAsync();
        screen.BusinessName = "Bodega Luna";
        screen.PosName = "Caja 2";
        screen.DefaultMarginInput = "25";
        // The separators are mixed on purpose: spaces, a comma and a semicolon. On reopen the list
        // comes back separated by single spaces, as 500 100 50 20.
        screen.BillDenominationsInput = "500 100, 50;20";
        screen.PinnedLimitInput = "6";
        // On reopen the third option is compared by its value, not its label.
        screen.SelectedOutOfStockMode = screen.OutOfStockOptions[2].Value;
        screen.SelectedTheme = "ocean";
        screen.SelectedLanguage = "en";
        screen.PosUseCustomersEnabled = false;
        // A decimal percentage must come back exactly as typed.
        screen.CostSheetVacationPercentInput = "9.09";

        await screen.SaveCommand.ExecuteAsync(null);

        Assert.Equal("Str_Settings_SavedOk", screen.StatusMessage);
        Assert.Equal("ocean", _host.Get<IThemeService>().CurrentTheme);
        Assert.Equal("en", _host.Get<ILocalizationService>().CurrentLanguage);
        var again = await _host.OpenAsync();
        Assert.Equal("Bodega Luna", again.BusinessName);
        Assert.Equal("Caja 2", again.PosName);
        Assert.Equal("25", again.DefaultMarginInput);
        Assert.Equal("500 100 50 20", again.BillDenominationsInput);
        Assert.Equal("6", again.PinnedLimitInput);
        Assert.Equal(screen.OutOfStockOptions[2].Value, again.SelectedOutOfStockMode);
        Assert.Equal("ocean", again.SelectedTheme);
        Assert.False(again.PosUseCustomersEnabled);
        // Orders were never switched off directly; they were saved off because customers were
        // turned off.
        Assert.False(again.PosUseOrdersEnabled);
        Assert.Equal("9.09", again.CostSheetVacationPercentInput);
    }

    [Fact]
    public async Task A_cost_sheet_figure_out_of_range_stops_the_save_on_the_cost_sheet_tab()
    {
        var screen = await _host.OpenAsync();
        screen.BusinessName = "Bodega Luna";
        // 120 percent lies outside the allowed range, so the save stops before storing anything.
        screen.CostSheetPayrollTaxPercentInput = "120";

        await screen.SaveCommand.ExecuteAsync(null);

        Assert.Equal("Str_Settings_CostSheet_ErrorRange", screen.CostSheetError);
        Assert.Equal("fichas", screen.CurrentTab);
        Assert.True(screen.IsFichasTab);
        // A new screen still shows the install's name, so Bodega Luna was never saved.
        Assert.Equal("Bodega Sol", (await _host.OpenAsync()).BusinessName);
    }

    /// <summary>
    /// The rows trace the summed overheads. For production, 60+50+45 = 155 is refused while
    /// 60+50+40 = 150 passes. For services, 60+30+20 = 110 is already refused. An empty expected
    /// error means the save passed this check.
    /// </summary>
    [Theory]
    [InlineData("production", "60", "50", "45", "Str_Settings_CostSheet_ErrorOverheadAboveCap")]
    [InlineData("production", "60", "50", "40", "")]
    [InlineData("services", "60", "30", "20", "Str_Settings_CostSheet_ErrorOverheadAboveCap")]
    public async Task The_summed_overheads_may_not_pass_the_cap_of_the_activity(
        string activity, string production, string admin, string distribution, string error)
    {
        var screen = await _host.OpenAsync();
        screen.CostSheetActivity = activity;
        screen.CostSheetProductionOverheadPercentInput = production;
        screen.CostSheetAdminOverheadPercentInput = admin;
        screen.CostSheetDistributionOverheadPercentInput = distribution;

        await screen.SaveCommand.ExecuteAsync(null);

        Assert.Equal(error, screen.CostSheetError);
    }

    [Fact]
    public async Task A_blank_business_name_keeps_the_stored_one()
    {
        var screen = await _host.OpenAsync();
        // A name made only of spaces counts as blank, and the save still succeeds.
        screen.BusinessName = "  ";

        await screen.SaveCommand.ExecuteAsync(null);

        Assert.Equal("Str_Settings_SavedOk", screen.StatusMessage);
        Assert.Equal("Bodega Sol", (await _host.OpenAsync()).BusinessName);
    }

    [Fact]
    public async Task Turning_customers_off_turns_orders_off_and_locks_them()
    {
        var screen = await _host.OpenAsync();
        // Orders start out on after the install.
        Assert.True(screen.PosUseOrdersEnabled);

        screen.PosUseCustomersEnabled = false;

        Assert.False(screen.PosUseOrdersEnabled);
        // Once customers are off, the orders switch cannot be changed.
        Assert.False(screen.CanChangeUseOrders);
    }
}
