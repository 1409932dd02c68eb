
namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Opción de filtro de caducidad. El <c>Value</c> es el enum del filtro; el
/// <c>Label</c>, el texto que ve el usuario en la UI.
/// </summary>
public sealed record ExpiryChoice(ProductControlExpiryFilter Value, string Label);

/// <summary>Opción de "vista por". El contrato sigue siendo <see cref="ProductControlDateKind"/>.</summary>
public sealed record DateKindChoice(ProductControlDateKind Value, string Label);
