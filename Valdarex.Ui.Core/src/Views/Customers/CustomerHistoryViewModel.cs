using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;

namespace Valdarex.Ui.Core.Views.Customers;

/// <summary>
/// Historial de ventas de un cliente — paginado sobre
/// <see cref="ISaleRepository.GetByCustomerAsync"/>. Solo
/// lectura; total = suma de lo <see cref="SaleReporting.Delivered"/> de la página cargada. Ventas sin
/// cliente identificado (<c>CustomerId</c> nulo) no aparecen aquí.
/// </summary>
public partial class CustomerHistoryViewModel : PagedListViewModelBase, IDialogViewModel
{
    private readonly ISaleRepository _sales;
    private readonly ISessionService _session;
    private Guid _customerId;

    [ObservableProperty]
    private string _customerName;

    [ObservableProperty]
    private decimal _pageTotal;

    [ObservableProperty]
    private string _baseCurrencyCode;

    public CustomerHistoryViewModel(
        ISaleRepository sales,
        ISessionService session,
        ILocalizationService loc)
        : base(20, loc)
    {
        _sales = sales;
        _session = session;
        _customerName = string.Empty;
        _baseCurrencyCode = string.Empty;
        Rows = [];
    }

    /// <summary>El diálogo se cierra solo (el host lo retira del stage): true = confirmado, false = cancelado.</summary>
    public event Action<bool>? RequestClose;

    public ObservableCollection<Sale> Rows { get; }

    public async Task InitializeAsync(Customer customer, string baseCurrencyCode)
    {
        _customerId = customer.Id;
        CustomerName = customer.Name;
        BaseCurrencyCode = baseCurrencyCode;

        MarkInitialized();
        await ResetAndLoadAsync();
    }

    protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
    {
        var page = await _sales.GetByCustomerAsync(_session.OrganizationId, _customerId, skip, PageSize);

        if (!append) Rows.Clear();
        foreach (var s in page.Items) Rows.Add(s);

        PageTotal = SaleReporting.Delivered(page.Items).Sum(s => s.Total);
        return (page.Items.Count, page.TotalCount);
    }

    public void Close() => RequestClose?.Invoke(false);
}
