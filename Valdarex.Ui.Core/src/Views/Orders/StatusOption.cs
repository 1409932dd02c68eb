namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>
/// A fulfilment-status filter entry — the tabs across the Open orders workspace,
/// in the order a sale moves through them.
/// </summary>
public record StatusOption(Valdarex.POS.Enums.SaleFulfilment? Value, string Label);
