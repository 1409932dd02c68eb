using System;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// Línea de TC activos del panel de la ficha. El set local al abrir es el de la
/// ficha; el sistema se ofrece para reemplazarlo y deshacer vuelve al de la ficha.
/// </summary>
public sealed partial class CostSheetRateRow : ObservableObject
{
    public CostSheetRateRow(Guid currencyId, string code)
    {
        CurrencyId = currencyId;
        Code = code;
        RateInput = string.Empty;
        SystemRateText = string.Empty;
    }

    public Guid CurrencyId { get; }
    public string Code { get; }
    public DateOnly RateDate { get; set; }

    [ObservableProperty]
    private string _rateInput;

    [ObservableProperty]
    private string _systemRateText;

    public Action<CostSheetRateRow>? Edited { get; set; }

    partial void OnRateInputChanged(string value) => Edited?.Invoke(this);
}
