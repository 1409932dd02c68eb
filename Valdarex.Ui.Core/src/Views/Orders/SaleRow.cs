/*
 * One sale of the orders lists, arranged for display (see PosOrdersDrawerViewModel).
 */
using System.Collections.ObjectModel;
using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>
/// One sale in the drawer's list, arranged for display — the status folded to how it is
/// presented and the money joined in, so the XAML only declares.
/// </summary>
/// <remarks>
/// A row is never persisted. Every figure on it comes off the sale itself, so nothing here
/// can drift from what the sale actually holds.
/// </remarks>
/// <param name="sale">The underlying sale and its items.</param>
/// <param name="customerName">The displayable name, or the shop's "N/A" word.</param>
/// <param name="currencyCode">The sale's currency code; empty where it has none.</param>
public class SaleRow(Valdarex.POS.Entities.Sale sale, string customerName, string currencyCode)
{
    /// <summary>Gets the underlying sale and its items.</summary>
    public Valdarex.POS.Entities.Sale Sale { get; } = sale;

    /// <summary>Gets the sale's uuid.</summary>
    public Guid Id => Sale.Id;

    /// <summary>Gets the fulfilment status, folded to how it is presented.</summary>
    public SaleFulfilment Status => SaleFulfilmentView.Presented(Sale.Fulfilment);

    /// <summary>Gets the displayable customer name, or the shop's "N/A" word.</summary>
    public string CustomerName { get; } = customerName;

    /// <summary>Gets the sale's own currency code; empty where it has none.</summary>
    public string CurrencyCode { get; } = currencyCode;

    /// <summary>
    /// Gets the path that opens the sale's customer, or null where there is no customer to open.
    /// </summary>
    public Func<Task>? OpenCustomer { get; set; }

    /// <summary>
    /// Gets a value indicating whether there is a customer to open — the action is offered
    /// only where the path that opens it has been wired.
    /// </summary>
    public bool CanOpenCustomer => OpenCustomer is not null;

    /// <summary>"#" followed by the per-shop sequence, three-wide (e.g. "#042").</summary>
    public string Number => $"#{Sale.Sequence:000}";

    /// <summary>
    /// Gets the items on it — the first two, joined; nothing where there are none.
    /// </summary>
    public string Summary => Sale.Items.Count switch
    {
        0 => string.Empty,
        1 => Sale.Items.First().Description ?? string.Empty,
        _ => string.Join(", ", Sale.Items.Take(2).Select(i => i.Description)),
    };

    /// <summary>Gets the sale's total.</summary>
    public decimal Total => Sale.Total;

    /// <summary>Gets the amount still owed.</summary>
    public decimal Balance => Sale.Balance;

    /// <summary>Gets a value indicating whether there's still a balance to collect.</summary>
    public bool HasBalance => Sale.Balance > 0;

    /// <summary>Gets the date it is due, if it has one.</summary>
    public DateTime? DueDate => Sale.DueDate;

    /// <summary>Gets a value indicating whether it has passed its due date.</summary>
    /// <remarks>
    /// The condition sits on <see cref="Valdarex.POS.Entities.Sale"/> rather than here, and is
    /// compared by day, never by minute.
    /// </remarks>
    public bool IsOverdue => Sale.IsOverdueOn(DateOnly.FromDateTime(Formatting.LocalDay.Today));

    /// <summary>
    /// Gets a value indicating whether the cashier can take a payment against it — an open
    /// sale still owing.
    /// </summary>
    public bool CanTakePayment => Sale.IsOpen && Sale.Balance > 0;

    /// <summary>
    /// Gets a value indicating whether the cashier can mark it delivered — an open sale whose
    /// balance is met.
    /// </summary>
    public bool CanDeliver => Sale.IsOpen && Sale.Balance <= 0;

    /// <summary>Gets a value indicating whether it can still be cancelled — while it is open.</summary>
    public bool CanCancel => Sale.IsOpen;

    /// <summary>
    /// Gets a value indicating whether the current user may act on it at all.
    /// </summary>
    public bool CanAct { get; init; }

    /// <summary>
    /// Gets a value indicating whether the edit action is offered at all — only on an open
    /// sale, and only to a user who may act.
    /// </summary>
    public bool ShowEdit => CanAct && Sale.IsOpen;

    /// <summary>Gets a value indicating whether the take-payment action is offered at all.</summary>
    public bool ShowTakePayment => CanAct && CanTakePayment;

    /// <summary>Gets a value indicating whether the finalize action is offered at all.</summary>
    public bool ShowClose => CanAct && CanDeliver;

    /// <summary>Gets a value indicating whether the cancel action is offered at all.</summary>
    public bool ShowCancel => CanAct && CanCancel;
}
