/*
 * Names the three host kinds the shared screen logic can be registered for.
 */
namespace Valdarex.Ui.Core.DependencyInjection;

public enum ValdarexHostProfile
{
    Desktop,
    Server,
    Mobile
}
