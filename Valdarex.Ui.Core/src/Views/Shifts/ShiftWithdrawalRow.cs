/*
 * Represents one row as an observable object whose cancel state comes from two inputs: the fixed
 * `mayCancel` flag from the constructor, and the `IsCancelled` property, which can change after
 * construction. Changing `Text` or `IsCancelled` raises change notifications for `CanCancel` as
 * well. The generated cancel command hands the row itself to the caller's callback.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Shifts;

/// <summary>
/// Fila del listado de entregas/retiros de una jornada.
/// Expone la marca <see cref="IsCancelled"/> para que la vista pinte la
/// anulación en línea (tachado + leyenda "anulado") en vez de quitar la
/// entrega del listado.
/// </summary>
public partial class ShiftWithdrawalRow : ObservableObject
{
  /// <summary>
  /// Receives the whole row, so the handler can read `Withdrawal` and set `IsCancelled` afterwards.
  /// </summary>
  private System.Func<ShiftWithdrawalRow, Task>? cancelAsync;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(CanCancel))]
  private string _text;

  /// <summary>
  /// With `mayCancel` true, setting this property to true turns `CanCancel` from true to false.
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(CanCancel))]
  [NotifyCanExecuteChangedFor(nameof(CancelWithdrawalCommand))]
  private bool _isCancelled;

  /// <summary>
  /// Set only in the constructor, so only `IsCancelled` can change `CanCancel` later.
  /// </summary>
  private readonly bool mayCancel;

  /// <summary>Identificador de la entrega (para correlacionar con el audit log).</summary>
  public Guid Id { get; }

  /// <summary>Fila completa de la base de datos — para que el diálogo de anulación tenga el <see cref="CashWithdrawal"/> sin volver a mapear.</summary>
  public CashWithdrawal Withdrawal { get; }

  /// <summary>Comando de anulación. El conductor lo abre SOLO para entregas/retiros LEGÍTIMOS de una jornada abierta — una venta auto-registrada (cierre administrativo o fijado automático) o una jornada ya cerrada no se puede anular.</summary>
  public bool CanCancel => mayCancel && !IsCancelled;

  /// <param name="mayCancel">true salvo que la fila sea una venta auto-registrada o perteneza a una jornada ya cerrada.</param>
  public ShiftWithdrawalRow(Guid id, string text, CashWithdrawal withdrawal, bool isCancelled,
    bool mayCancel, System.Func<ShiftWithdrawalRow, Task>? cancelAsync)
  {
    Id = id;
    Text = text;
    Withdrawal = withdrawal;
    IsCancelled = isCancelled;
    this.mayCancel = mayCancel;
    this.cancelAsync = cancelAsync;
  }

  /// <summary>
  /// The generated `CancelWithdrawalCommand` uses `CanCancel` as its can-execute check.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanCancel))]
  private Task CancelWithdrawal() => cancelAsync!(this);
}
