using Valdarex.Catalog.Services;
using Valdarex.Auth.Entities;
using Valdarex.Auth.Services;
using Valdarex.Finance.Services;
using Valdarex.Finance.Services.Reports;
using Valdarex.Inventory.Services;
using Valdarex.Licensing.Services;
using Valdarex.Purchasing.Services;
using Valdarex.POS.Services;
using Valdarex.Recipes.Services;
using Valdarex.Sync.Services;
using Valdarex.Ui.Core.Commands;
using Valdarex.Ui.Core.Commands.Branches;
using Valdarex.Ui.Core.Commands.Customers;
using Valdarex.Ui.Core.Commands.Suppliers;
using Valdarex.Ui.Core.Presentation;
using Valdarex.Ui.Core.PriceListPresentation;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Text;
using Valdarex.Ui.Core.Views.Accounts;
using Valdarex.Ui.Core.Views.Branches;
using Valdarex.Ui.Core.Views.Catalog;
using Valdarex.Ui.Core.Views.Cash;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Finance;
using Valdarex.Ui.Core.Views.Inventory;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.Payments;
using Valdarex.Ui.Core.Views.PriceLists;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Purchasing;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Suppliers;
using Valdarex.Ui.Core.Views.Users;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private sealed record LoginRig(
        Microsoft.UI.Xaml.Window Window,
        Microsoft.UI.Xaml.Controls.Frame Frame,
        Valdarex.WinUI.Views.LoginPage Page,
        LoginViewModel Vm,
        ProbeNavigation Navigation,
        SessionService Session,
        User Probe,
        Func<Task> CleanUpAsync);

    private sealed record ReportsFixture(
        Valdarex.POS.Entities.Sale Delivered,
        Valdarex.POS.Entities.Sale Cancelled,
        Valdarex.POS.Entities.Sale Pending,
        string DeliveredNumber,
        string CancelledNumber,
        string PendingNumber);

    private sealed record RegisterTableRig(
        Microsoft.UI.Xaml.Window Window,
        Valdarex.WinUI.Controls.CashRegisterTable Table,
        RegisterRow Open,
        RegisterRow Closed,
        List<object> RowCalls,
        List<object> OpenCalls,
        List<object> CloseCalls);
}
