using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>
/// Lo que devuelve el diálogo de abonos al confirmar: los abonos reales (para registrar el
/// pedido con su flujo de caja exacto) y si, ya cubierto por completo, se entrega.
/// </summary>
public sealed record OrderPaymentResult(
    IReadOnlyList<SalePayment> Payments,
    bool Deliver);
