using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Shifts;

/// <summary>Fila de la tabla por moneda: una moneda con contenido en caja — al menos un movimiento de efectivo cobrado en ella o un conteo.</summary>
/// <param name="CurrencyLabel">Etiqueta de la moneda, ya formateada por el llamador (<c>CurrencyLocalization.Format</c> del código ISO) — o la clave literal de <c>CashBalance.Unknown</c>.</param>
/// <param name="InitialAmountFormatted">Fondo inicial contado en esa moneda.</param>
/// <param name="CashCollectedFormatted">Efectivo cobrado en la jornada en esa moneda.</param>
/// <param name="CountedFormatted">Importe contado al cerrar en esa moneda.</param>
/// <param name="DifferenceFormatted">Descuadre en esa moneda (vacío si no hay conteo).</param>
/// <param name="IsShort">true si el descuadre es negativo (faltante) — lo que ancla el acento rojo práctico en la celda del descuadre.</param>
public record ShiftDetailAmountRow(
  string CurrencyLabel,
  string InitialAmountFormatted,
  string CashCollectedFormatted,
  string CountedFormatted,
  string DifferenceFormatted,
  bool IsShort);
