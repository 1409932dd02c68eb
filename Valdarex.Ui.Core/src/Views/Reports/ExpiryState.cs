/*
 * Three expiry states: none, soon, or already expired.
 */
namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>How close a product is to its expiry date.</summary>
public enum ExpiryState
{
    None,
    Soon,
    Expired
}
