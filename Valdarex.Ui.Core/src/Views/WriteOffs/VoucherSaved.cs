namespace Valdarex.Ui.Core.Views.WriteOffs;

/// <summary>
/// What a voucher screen's SaveAsync hands back to the confirm command: the new document's id
/// (for printing), the message to show, and whether it shows as a warning.
/// </summary>
public sealed record VoucherSaved(Guid Id, string Message, bool IsWarning);
