/*
 * Anything whose features can be refreshed asynchronously on demand.
 */
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface IRefreshableFeatures
{
    Task RefreshAsync();
}
