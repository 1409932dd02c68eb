/*
 * Holds at most one pending request, so each Leave overwrites any untaken one.
 */
namespace Valdarex.Ui.Core.Views.Search;

/// <summary>
/// Implementacion en memoria: guarda una sola peticion pendiente.
/// </summary>
public sealed class SearchHandoff : ISearchHandoff
{
    private SearchRequest? _pending;

    public void Leave(SearchRequest request) => _pending = request;

    public SearchRequest? TakePending(SearchTarget target)
    {
        var request = _pending;
        // A request meant for another target stays pending.
        if (request is null || request.Target != target)
        {
            return null;
        }
        _pending = null;
        return request;
    }
}
