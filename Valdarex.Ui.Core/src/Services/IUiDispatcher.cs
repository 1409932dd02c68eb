/*
 * Runs an action through the UI dispatcher and returns an awaitable task.
 */
using System;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface IUiDispatcher
{
    Task InvokeAsync(Action action);
}
