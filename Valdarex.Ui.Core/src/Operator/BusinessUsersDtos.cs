/*
 * Immutable records for business users: a user listing with the available roles, plus create,
 * administrator-restore and provisioning payloads.
 */
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Operator;

public sealed record BusinessUserDto(string Email, string Name, IReadOnlyList<string> Roles, bool Active);

public sealed record BusinessUsersDto(IReadOnlyList<BusinessUserDto> Users, IReadOnlyList<string> Roles);

/// <summary>
/// Carries one role, whereas each listed user holds a list of roles.
/// </summary>
public sealed record CreateBusinessUserInput(string Email, string Name, string Role);

public sealed record RestoreAdministratorInput(string Email, string Name);

/// <summary>One-time password shown to the operator.</summary>
public sealed record ProvisionedUserDto(string Email, string TemporaryPassword);
