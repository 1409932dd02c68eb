using System.Text.Json;
using Valdarex.Audit.Abstractions;
using Valdarex.Audit.Entities;
using Valdarex.Finance.Enums;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Recipes.Abstractions;
using Valdarex.Sync;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Navigation;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>A status filter choice; a null value stands for all statuses.</summary>
public record StatusOption(SaleFulfilment? Value, string Label);

/// <summary>
/// One row of the Orders list. <see cref="Sale"/> is the persisted record (its fulfilment state lives on
/// <see cref="Sale.Fulfilment"/>); customer name and currency are pre-resolved so the template binds plainly.
/// </summary>
public class SaleRow(Sale sale, string customerName, string currencyCode)
{
    public Sale Sale { get; } = sale;
    public Guid Id => Sale.Id;
    public SaleFulfilment Status => Sale.Fulfilment;
    public string CustomerName { get; } = customerName;
    public string CurrencyCode { get; } = currencyCode;

    public string Number => $"#{Sale.Sequence:000}";
    public string Summary => Sale.Items.Count switch
    {
        0 => string.Empty,
        1 => Sale.Items.First().Description ?? string.Empty,
        _ => string.Join(", ", Sale.Items.Take(2).Select(i => i.Description)),
    };
    public decimal Total => Sale.Total;
    public decimal Balance => Sale.Balance;
    public bool HasBalance => Sale.Balance > 0m;
    public DateTime? DueDate => Sale.DueDate;
    // Overdue is computed, not a stored status.
    public bool IsOverdue => Sale.IsOverdueOn(DateOnly.FromDateTime(LocalDay.Today));

    /// <summary>The next state forward, or null when there is none.</summary>
    public static SaleFulfilment? Forward(SaleFulfilment from) => from switch
    {
        SaleFulfilment.Pending => SaleFulfilment.InProgress,
        SaleFulfilment.InProgress => SaleFulfilment.Ready,
        _ => null,
    };

    /// <summary>The previous state, one step back, or null when there is none.</summary>
    public static SaleFulfilment? Backward(SaleFulfilment from) => from switch
    {
        SaleFulfilment.InProgress => SaleFulfilment.Pending,
        SaleFulfilment.Ready => SaleFulfilment.InProgress,
        _ => null,
    };

    /// <summary>"Take payment" applies to an open order that still has a balance (Ready orders included).</summary>
    public bool CanTakePayment => Sale.IsOpen && Sale.Balance > 0m;

    /// <summary>"Delivered" applies only to <b>Ready</b> orders that are <b>paid in full</b>.</summary>
    public bool CanDeliver => Status == SaleFulfilment.Ready && Sale.Balance <= 0m;

    /// <summary>"Cancel" applies to any open order.</summary>
    public bool CanCancel => Sale.IsOpen;
}
