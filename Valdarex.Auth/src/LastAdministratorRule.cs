namespace Valdarex.Auth;

/// <summary>
/// The rule protecting an organization from losing its last administrator.
/// </summary>
public static class LastAdministratorRule
{
    /// <summary>True when the step would leave nobody able to administer.</summary>
    public static bool Refuses(
        IReadOnlyCollection<Guid> administratorIdsBefore,
        Guid userId,
        bool staysAdministrator) =>
        administratorIdsBefore.Count != 0 &&
        administratorIdsBefore.Count(id => id != userId) == 0 &&
        !staysAdministrator;
}

/// <summary>Raised when a step would leave the organization without an active administrator.</summary>
public sealed class LastAdministratorException() : InvalidOperationException(
    "The organization would be left without an active administrator.");
