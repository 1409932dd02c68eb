using System.Collections.Generic;

namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// Startup glue shared by both shells: decide which instance this process is,
/// select it before any component opens the local store, and report when the
/// request could not be honoured.
/// </summary>
/// <remarks>
/// The selection rules live in <see cref="InstanceSelection"/> and
/// <see cref="InstanceLocation"/>; this class only reads the command line and
/// applies the result, so it carries no logic of its own.
/// </remarks>
public static class InstanceStartup
{
    /// <summary>
    /// Resolve and <b>select</b> the instance for this process. Must run before the
    /// DI container is built, so that everything opening the local store sees the
    /// selected instance.
    /// </summary>
    public static Result SelectForProcess(IReadOnlyList<string> args)
    {
        var registry = InstanceLocation.OpenRealRegistry();
        var (instance, requestedWasUnknown) =
            InstanceSelection.Choose(registry.Load(), InstanceSelection.ParseArgument(args));

        InstanceLocation.Select(instance, null);

        // Record this instance as the one most recently opened.
        registry.Touch(instance.Id);

        return new Result(instance, requestedWasUnknown);
    }

    /// <summary>
    /// What startup decided. <see cref="RequestedWasUnknown"/> is set when the requested
    /// instance matched nothing and another one was chosen instead, so the caller can
    /// tell the user rather than silently opening the wrong books.
    /// </summary>
    public sealed record Result(InstanceInfo Instance, bool RequestedWasUnknown);
}
