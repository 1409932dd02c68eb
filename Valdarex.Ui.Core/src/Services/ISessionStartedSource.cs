/*
 * Raises SessionStarted for listeners that act when a session begins.
 */
using System;

namespace Valdarex.Ui.Core.Services;

public interface ISessionStartedSource
{
    event Action SessionStarted;
}
