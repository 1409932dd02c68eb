using System.Collections.ObjectModel;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Views.POS;

/// <summary>
/// Diálogo de cobro multimoneda: el cajero elige opcionalmente un cliente y compone
/// las líneas de pago; el cobro se confirma cuando el editor queda balanceado.
/// </summary>
public partial class CheckoutDialogViewModel : ObservableObject, IDialogViewModel
{
    private Func<string, string, Task<Customer>>? _createCustomerAsync;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasCustomer))]
    private Customer? _selectedCustomer;

    /// <summary>Id de la venta que generará este cobro (referencia del QR de pago).</summary>
    public Guid SaleId { get; } = Guid.NewGuid();

    /// <summary>Editor de las líneas de pago.</summary>
    public PaymentComposerViewModel Composer { get; }

    /// <summary>Indica si el diálogo permite elegir un cliente.</summary>
    public bool ShowCustomer { get; private set; } = true;

    /// <summary>Clientes disponibles para el fiado.</summary>
    public ObservableCollection<Customer> Customers { get; } = new();

    /// <summary>Líneas de cobro confirmadas; vacío si se cancela.</summary>
    public IReadOnlyList<CheckoutPaymentLine> Result { get; private set; } = Array.Empty<CheckoutPaymentLine>();

    public CheckoutDialogViewModel(IEnumerable<IPaymentQrPayloadBuilder> qrPayloadBuilders,
        IQrCodeService qrCodeService, ILocalizationService loc)
    {
        Composer = new PaymentComposerViewModel(qrPayloadBuilders, qrCodeService, loc)
        {
            QrReference = SaleQrReference.For(SaleId, 0)
        };
        // Los comandos de cobro dependen del balance y de las transferencias pendientes.
        Composer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PaymentComposerViewModel.IsBalanced) or nameof(PaymentComposerViewModel.HasPendingTransfers))
            {
                ConfirmCommand.NotifyCanExecuteChanged();
                ChargeLaterCommand.NotifyCanExecuteChanged();
            }
        };
    }

    /// <summary>Cierre del dialog: <c>true</c> = cobro confirmado, <c>false</c> = cancelado.</summary>
    public event Action<bool>? RequestClose;

    public decimal Total => Composer.Total;

    /// <summary>Código de la moneda base donde se expresa el total a cobrar.</summary>
    public string BaseCurrencyCode => Composer.BaseCurrencyCode;

    public bool HasCustomer => SelectedCustomer is not null;

    /// <summary>Formulario en línea para crear un cliente nuevo.</summary>
    public InlineFormViewModel? CustomerForm { get; private set; }

    /// <summary>Vuelto calculado por el editor al cerrar el cobro.</summary>
    public decimal ConfirmedChange { get; private set; }

    /// <summary>Cliente del fiado (<c>null</c> si el ticket no se cobra a un cliente o no se eligió).</summary>
    public Guid? ConfirmedCustomerId { get; private set; }


    /// <summary>
    /// Prepara el editor: <paramref name="total"/> en moneda base, divisas activas,
    /// tasas vigentes, cuentas activas y clientes del fiado.
    /// </summary>
    public void Initialize(
        decimal total,
        IReadOnlyList<Currency> currencies,
        IReadOnlyDictionary<Guid, decimal> ratesToBase,
        IReadOnlyList<PaymentAccount> paymentAccounts,
        IReadOnlyList<Customer>? customers = null,
        Func<string, string, Task<Customer>>? createCustomerAsync = null,
        bool showCustomer = true)
    {
        ShowCustomer = showCustomer;
        SelectedCustomer = null;
        Customers.Clear();
        if (showCustomer)
        {
            foreach (var customer in customers ?? Array.Empty<Customer>())
            {
                Customers.Add(customer);
            }
        }

        _createCustomerAsync = createCustomerAsync;
        CustomerForm = new InlineFormViewModel(async form =>
        {
            if (_createCustomerAsync is null)
            {
                return;
            }

            var customer = await _createCustomerAsync(form.Name.Trim(), Blank(form.Secondary));
            Customers.Add(customer);
            SelectedCustomer = customer;
        });

        Composer.Initialize(total, currencies, ratesToBase, paymentAccounts);
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(BaseCurrencyCode));
    }

    /// <summary>Actualiza solo las tasas sin tocar captura ni distribución.</summary>
    public void ApplyRates(IReadOnlyDictionary<Guid, decimal> ratesToBase) => Composer.ApplyRates(ratesToBase);

    private bool CanConfirm() => Composer.IsBalanced && !Composer.HasPendingTransfers;

    /// <summary>Confirma el cobro sin transferencias pendientes.</summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm() => Close(transferConfirmed: true);

    private bool CanChargeLater() => Composer.IsBalanced && Composer.HasPendingTransfers;

    /// <summary>Confirma el cobro dejando las transferencias pendientes sin confirmar.</summary>
    [RelayCommand(CanExecute = nameof(CanChargeLater))]
    private void ChargeLater() => Close(transferConfirmed: false);

    private void Close(bool transferConfirmed)
    {
        ConfirmedChange = Composer.Change;
        ConfirmedCustomerId = ShowCustomer ? SelectedCustomer?.Id : null;
        Result = Composer.BuildLines(transferConfirmed);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void ClearCustomer() => SelectedCustomer = null;

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
