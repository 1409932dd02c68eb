/*
 * Declares storage for organization settings keyed by group and name, read one at a time or per
 * group, and saved.
 */
namespace Valdarex.Catalog.Abstractions;

using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;

public interface ISettingsRepository
{
    /// <summary>
    /// Leaving out the scope arguments means organization scope with no scopeId.
    /// </summary>
    Task<Setting?> GetAsync(Guid organizationId, string group, string name, SettingScope scope = SettingScope.Organization, Guid? scopeId = null, CancellationToken ct = default);
    Task<IReadOnlyList<Setting>> GetByGroupAsync(Guid organizationId, string group, CancellationToken ct = default);
    Task SaveAsync(Setting setting, CancellationToken ct = default);
}
