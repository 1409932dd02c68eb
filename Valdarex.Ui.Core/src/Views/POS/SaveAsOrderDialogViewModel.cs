using System.Collections.ObjectModel;
using Valdarex.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.POS;

/// <summary>
/// Saves a check as a customer order: the operator picks a customer and sets an optional due date and notes.
/// </summary>
public partial class SaveAsOrderDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private Func<Task<Customer?>>? _requestNewCustomerAsync;
    private (Guid? Customer, DateTime? DueDate, string Notes, bool TakePaymentNow)? _snapshot;

    public event Action<bool>? RequestClose;

    public ObservableCollection<Customer> Customers { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCustomer))]
    private Customer? _selectedCustomer;

    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _isBusy;

    public bool HasCustomer => SelectedCustomer is not null;

    /// <summary>Whether the operator takes the customer's payment now. Off by default.</summary>
    [ObservableProperty] private bool _takePaymentNow;

    /// <summary>Whether the payment-now choice is offered at all; true only with an open shift.</summary>
    [ObservableProperty] private bool _canTakePaymentNow;

    /// <summary>The operator's choice, set when Save is confirmed; null until then.</summary>
    public SaveAsOrderResult? Result { get; private set; }

    /// <summary>Whether the "new customer" action is offered.</summary>
    public bool CanAddCustomer { get; private set; }

    public SaveAsOrderDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        _notes = string.Empty;
        _errorMessage = string.Empty;
        Customers = new ObservableCollection<Customer>();
        CanAddCustomer = true;
    }

    public void Initialize(
        IReadOnlyList<Customer> customers, bool hasOpenShift,
        Func<Task<Customer?>> requestNewCustomerAsync, bool canAddCustomer = true, Guid? preferredCustomerId = null)
    {
        _requestNewCustomerAsync = requestNewCustomerAsync;
        CanAddCustomer = canAddCustomer;
        AddCustomerCommand.NotifyCanExecuteChanged();
        Customers.Clear();
        foreach (var customer in customers)
            Customers.Add(customer);
        SelectedCustomer = Customers.FirstOrDefault(c => c.Id == preferredCustomerId);
        DueDate = null;
        Notes = string.Empty;
        ErrorMessage = string.Empty;
        CanTakePaymentNow = hasOpenShift;
        TakePaymentNow = false;
        _snapshot = CurrentSnapshot();
    }

    private (Guid? Customer, DateTime? DueDate, string Notes, bool TakePaymentNow) CurrentSnapshot()
        => (SelectedCustomer?.Id, DueDate, Notes, TakePaymentNow);

    /// <summary>True once the operator changed anything after <see cref="Initialize"/> took the baseline.</summary>
    public bool HasUnsavedChanges => _snapshot is { } baseline && baseline != CurrentSnapshot();

    [RelayCommand]
    private void ClearCustomer() => SelectedCustomer = null;

    /// <summary>Adds a customer in place via the host's add flow, selecting the new one when it is added.</summary>
    [RelayCommand(CanExecute = nameof(CanAddCustomer))]
    private async Task AddCustomer()
    {
        if (!CanAddCustomer || _requestNewCustomerAsync is null) return;
        IsBusy = true;
        Customer? created;
        try { created = await _requestNewCustomerAsync().ConfigureAwait(true); }
        finally { IsBusy = false; }
        if (created is null) return;
        Customers.Add(created);
        SelectedCustomer = created;
    }

    [RelayCommand]
    private void Confirm()
    {
        if (SelectedCustomer is null)
        {
            ErrorMessage = _loc.Get("Str_Orders_CustomerRequired");
            return;
        }
        Result = new SaveAsOrderResult(
            SelectedCustomer.Id, SelectedCustomer.Name,
            DueDate, string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
            TakePaymentNow && CanTakePaymentNow);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
