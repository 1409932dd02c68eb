/*
 * Keeps a count of pending payments and raises CountChanged with an int when it changes.
 */
using System;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface IPendingPaymentsMonitor
{
    int Count { get; }

    event Action<int> CountChanged;

    Task RefreshAsync();
}
