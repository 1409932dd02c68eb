/*
 * Each user's language, kept in the settings table where the first sign-up writes the
 * administrator's: group "app", name "language", scope User with the user's id. Sign-in applies it
 * and the account page changes it.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;

namespace Valdarex.Ui.Core.Services;

/// <summary>Reads and stores the language a user has chosen.</summary>
public sealed class UserLanguagePreference(ISettingsRepository settings)
{
    public const string Group = "app";
    public const string Name = "language";

    /// <summary>The user's language code, or null when the user never chose one.</summary>
    public async Task<string?> GetAsync(Guid organizationId, Guid userId, CancellationToken ct = default)
    {
        var row = await settings.GetAsync(organizationId, Group, Name, SettingScope.User, userId, ct);
        return string.IsNullOrWhiteSpace(row?.Payload) ? null : row.Payload;
    }

    /// <summary>Stores <paramref name="language"/> as the user's language.</summary>
    public Task SetAsync(Guid organizationId, Guid userId, string language, CancellationToken ct = default)
        => settings.SaveAsync(new Setting
        {
            OrganizationId = organizationId,
            Group = Group,
            Name = Name,
            Scope = SettingScope.User,
            ScopeId = userId,
            Payload = language,
        }, ct);
}
