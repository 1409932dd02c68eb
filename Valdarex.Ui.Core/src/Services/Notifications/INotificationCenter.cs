/*
 * Holds the bell's items and their count. RefreshAsync asks for a recount, and Changed fires
 * whenever the list changes.
 */
namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// Builds the list the bell shows when it opens.
/// </summary>
public interface INotificationCenter
{
    IReadOnlyList<NotificationItem> Items { get; }

    int Count { get; }

    /// <summary>
    /// Raised when the list changes.
    /// </summary>
    event Action? Changed;

    /// <summary>
    /// Asks for a recount.
    /// </summary>
    Task RefreshAsync();
}
