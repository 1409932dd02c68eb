/*
 * Coordinates inventory tabs. It tracks the current, shown and return tabs, raises a Shown event,
 * and holds FlowRequests that are opened and later taken per tab.
 */
using System;

namespace Valdarex.Ui.Core.Services;

public interface IInventoryFlow
{
    Action<string> Handler { get; set; }

    string CurrentTab { get; set; }

    string Showing { get; }

    event Action<string> Shown;

    void Announce(string tab);

    string ReturnTab { get; }

    void Open(FlowRequest request);

    FlowRequest TakePending(string tab);

    void Finish();

    void Forget();
}
