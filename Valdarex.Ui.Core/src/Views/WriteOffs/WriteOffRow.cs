namespace Valdarex.Ui.Core.Views.WriteOffs;

/// <summary>One header row of the write-off list. All text pre-formatted.</summary>
public sealed record WriteOffRow(
    Guid Id,
    string Code,
    string DateText,
    string Reason,
    string Place,
    string Beneficiary,
    string QuantityText,
    string CostText,
    bool IsCancelled)
{
    /// <summary>A cancelled write-off cannot be cancelled again.</summary>
    public bool CanCancel => !IsCancelled;
}
