using System;
using System.Collections.Generic;
using System.Linq;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Purchasing.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Locations;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>
/// Purchases-domain resolution of the target warehouse for a new purchase
/// package. One Settings key per tenant, <c>purchase_default</c>
/// (organization scope, empty scope id), carrying either a location
/// <c>Guid</c> or the <c>last</c> sentinel; a missing row reads as
/// «ask each time».
/// </summary>
public static class PurchaseDestination
{
    public const string SettingGroup = "inventory";
    public const string SettingName = "purchase_location";
    /// <summary>The default-banner key (sentinel <c>last</c> or a location Guid).</summary>
    public const string DefaultSettingName = "purchase_default";
    public const string LastUsed = "last";

    /// <summary>
    /// Parse a stored <c>purchase_default</c> payload: a valid Guid is a
    /// fixed location, <c>last</c> or anything else is «ask each time»
    /// (null) — never an exception, so a corrupt value degrades gracefully.
    /// </summary>
    public static System.Guid? ParseDefault(string? payload)
        => System.Guid.TryParse(payload, out var id) && id != System.Guid.Empty ? id : null;

    public static string SerializeDefault(System.Guid? placeId)
        => placeId is { } id ? id.ToString() : LastUsed;

    /// <summary>
    /// Resolve the destination for ONE create: returns
    /// <c>(cancelled, placeId)</c>. The fixed default wins when its location
    /// still exists and is active; otherwise a dialog is shown, pre-selected
    /// with the <paramref name="current"/> filter or else the last-used
    /// location. The dialog is ALWAYS asked (two or more destinations) unless
    /// the fixed default is valid — even when a list filter is set, so the
    /// user can send to another warehouse in one tap; fewer than two active
    /// destinations → no dialog and no location.
    /// </summary>
    public static async System.Threading.Tasks.Task<(bool Cancelled, Guid? PlaceId)> AskAsync(
        ILocationRepository? locations, ISettingsRepository? settings,
        IDialogService dialogs, ISessionService session,
        ILocalizationService loc, Guid? current)
    {
        var all = locations == null ? (IReadOnlyList<Location>)[]
            : await locations.GetAllAsync(session.OrganizationId);
        var active = all.Where(l => l.Active).ToList();
        if (active.Count < 2) return (false, null);

        var defaults = settings == null ? null
            : await settings.GetAsync(session.OrganizationId, SettingGroup,
                DefaultSettingName, SettingScope.Organization, null);
        var fixedId = ParseDefault(defaults?.Payload);
        if (fixedId is { } fx && active.Any(l => l.Id == fx))
            return (false, fx);

        var last = settings == null ? null
            : await settings.GetAsync(session.OrganizationId, SettingGroup,
                SettingName, SettingScope.Organization, null);
        var initial = current ?? (System.Guid.TryParse(last?.Payload, out var lid)
            ? lid : (System.Guid?)null);
        var vm = new ChoiceDialogViewModel(
            loc.Get("Str_Purchases_Destination"),
            [.. active.Select(
                l => new ChoiceOption(l.Id, l.Name))],
            initial);
        if (!await dialogs.ShowCustomDrawerAsync(
                loc.Get("Str_Purchases_Destination"), vm)
            || vm.Result is not { } chosen)
            return (true, null);

        if (settings != null) await settings.SaveAsync(new Setting
        {
            OrganizationId = session.OrganizationId,
            Group = SettingGroup,
            Name = SettingName,
            Scope = SettingScope.Organization,
            Payload = chosen.ToString(),
            UpdatedAt = DateTime.UtcNow
        });
        return (false, chosen);
    }
}

/// <summary>Open-package state filter (one SelectorDialog choice at a time).</summary>
public record PackageStatusOption(PackageStatus? Value, string Label);
