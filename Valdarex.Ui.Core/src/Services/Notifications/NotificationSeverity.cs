/*
 * Three notification severities, from informational to danger.
 */
namespace Valdarex.Ui.Core.Services.Notifications;

public enum NotificationSeverity
{
    Info,
    Warning,
    Danger
}
