namespace Valdarex.Ui.Core.Controls;

/// <summary>
/// The way a line is paid.
/// </summary>
public enum PaymentLineMethod
{
    /// <summary>Cash.</summary>
    Cash = 0,
    /// <summary>Card or transfer.</summary>
    Transfer = 1,
}
