using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The language a user has chosen for themselves: the user-scoped "app/language" setting that a new
/// business seeds for its administrator, read at sign-in and written from the account and login screens.
/// </summary>
public sealed class UserLanguagePreference
{
    private const string Group = "app";
    private const string Name = "language";

    private readonly ISettingsRepository _settings;

    public UserLanguagePreference(ISettingsRepository settings)
    {
        _settings = settings;
    }

    public async Task<string?> GetAsync(Guid organizationId, Guid userId)
    {
        var row = await _settings.GetAsync(organizationId, Group, Name, SettingScope.User, userId);
        return string.IsNullOrWhiteSpace(row?.Payload) ? null : row.Payload;
    }

    public Task SetAsync(Guid organizationId, Guid userId, string language)
        => _settings.SaveAsync(new Setting
        {
            OrganizationId = organizationId,
            Group = Group,
            Name = Name,
            Scope = SettingScope.User,
            ScopeId = userId,
            Payload = language,
            UpdatedAt = DateTime.UtcNow,
        });
}
