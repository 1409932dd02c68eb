using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Inventory;

namespace Valdarex.Tests.Screens.Account2;

/// <summary>
/// The program's dialog service with the WinUI shell's stock-adjustment form in place of the
/// console's cancelled one: the form's view model made and initialized as WinUiDialogService makes
/// it, filled as the user would; the movement history it would show is kept for the test to read.
/// </summary>
public class StockForms : DispatchProxy
{
    private IDialogService _shell = null!;
    private ILocalizationService _loc = null!;
    private Action<StockAdjustDialogViewModel>? _fill;

    public IReadOnlyList<LotMovement> History { get; private set; } = [];

    public IReadOnlyDictionary<Guid, string> HistoryUsers { get; private set; } = new Dictionary<Guid, string>();

    public static (IDialogService Dialogs, StockForms Forms) Over(IServiceProvider services, Action<StockAdjustDialogViewModel> fill)
    {
        var proxy = Create<IDialogService, StockForms>();
        var self = (StockForms)(object)proxy;
        self._shell = services.GetRequiredService<IDialogService>();
        self._loc = services.GetRequiredService<ILocalizationService>();
        self._fill = fill;
        return (proxy, self);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method!.Name)
        {
            case nameof(IDialogService.ShowStockAdjustDialogAsync):
                var vm = new StockAdjustDialogViewModel(_loc);
                vm.Initialize((string)args![0]!, (IReadOnlyList<LotOption>)args[1]!, (UnitOfMeasure?)args[2]);
                bool? committed = null;
                vm.RequestClose += ok => committed = ok;
                _fill?.Invoke(vm);
                return Task.FromResult(committed == true ? vm.Result : null);
            case nameof(IDialogService.ShowLotMovementHistoryDialogAsync):
                History = (IReadOnlyList<LotMovement>)args![1]!;
                HistoryUsers = (IReadOnlyDictionary<Guid, string>)args[3]!;
                return Task.CompletedTask;
            default:
                return method.Invoke(_shell, args);
        }
    }
}
