/*
 * Opens a transfer, optionally with a request that TakePending later yields. It also reports
 * whether there are several locations; that answer is refreshed on demand and announced through
 * Changed.
 */
using System;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface ITransferLauncher
{
    Action Handler { get; set; }

    bool HasSeveralLocations { get; }

    event Action Changed;

    Task RefreshAsync();

    void Open(TransferRequest? request = null);

    TransferRequest TakePending();
}
