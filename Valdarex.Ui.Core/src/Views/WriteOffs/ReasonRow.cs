namespace Valdarex.Ui.Core.Views.WriteOffs;

/// <summary>
/// One read-only row of the reason catalogue manager.
/// </summary>
public sealed record ReasonRow(Guid Id, string Label, bool IsSystem, bool Active)
{
    /// <summary>System reasons cannot be edited.</summary>
    public bool CanEdit => !IsSystem;
}
