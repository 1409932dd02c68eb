namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>The version-1 data could not be placed into its instance folder. Nothing was changed.</summary>
public sealed class InstanceMigrationException : Exception
{
    /// <summary>Creates an instance with the given message and optional inner exception.</summary>
    public InstanceMigrationException(string message, Exception? inner = null)
        : base(message, inner) { }
}
