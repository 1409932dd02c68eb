namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>Fila de total por divisa en el pie del detalle.</summary>
public sealed record CurrencyTotalRow(Guid CurrencyId, string Text);

/// <summary>
/// Tasa vigente por divisa al abrir un paquete DRAFT.
/// Label: e.g. "USD". Rate: cuántos VES vale 1 unidad. Text: "USD → 36,00 VES"
/// </summary>
public sealed record PurchaseRateRow(Guid CurrencyId, string Label, decimal Rate, string Text);
