/*
 * What automatic printing came to: not configured, printed, or failed.
 */
namespace Valdarex.Ui.Core.Services.Printing;

public enum AutoPrintStatus
{
    NotConfigured,
    Printed,
    Failed
}
