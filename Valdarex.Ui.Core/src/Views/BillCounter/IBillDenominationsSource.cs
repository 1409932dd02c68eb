namespace Valdarex.Ui.Core.Views.BillCounter;

/// <summary>
/// Which bill values the counter offers. The host supplies them.
/// </summary>
public interface IBillDenominationsSource
{
    /// <summary>The denominations.</summary>
    Task<IReadOnlyList<decimal>> GetAsync();
}
