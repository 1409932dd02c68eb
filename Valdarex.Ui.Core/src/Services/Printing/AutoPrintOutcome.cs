using System;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>The closed set of outcomes of a post-sale ("just print it") attempt.</summary>
public enum AutoPrintStatus
{
    /// <summary>
    /// No ticket printer usable — none selected (<see cref="TicketPrinterSetting.GetAsync"/> returned
    /// null) or the platform printer isn't supported. Silent: the sale stays saved — auto-print never
    /// blocks the sale.
    /// </summary>
    NotConfigured,

    /// <summary>The document was printed to the selected ticket printer.</summary>
    Printed,

    /// <summary>
    /// Printing failed. The caller logs it; the sale is unaffected.
    /// </summary>
    Failed,
}

/// <summary>
/// The result of one auto-print attempt. <see cref="NotConfigured"/> and <see cref="Printed"/> are
/// cached singletons (value-equal); use <see cref="Failed"/> to carry the exception for logging.
/// </summary>
public sealed record AutoPrintOutcome(AutoPrintStatus Status, Exception? Error = null)
{
    /// <summary>Auto-print wasn't configured / the platform printer is unsupported.</summary>
    public static readonly AutoPrintOutcome NotConfigured = new(AutoPrintStatus.NotConfigured);

    /// <summary>The ticket printed.</summary>
    public static readonly AutoPrintOutcome Printed = new(AutoPrintStatus.Printed);

    /// <summary>Printing failed; carries the exception purely for the caller's log line.</summary>
    public static AutoPrintOutcome Failed(Exception error) => new(AutoPrintStatus.Failed, error);
}
