using System;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Services;
using Microsoft.UI.Xaml.Data;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Renders the display number of a <see cref="Sale"/> — see
/// <see cref="SalePresentation.Number"/>. Null-safe: an empty string for anything that is not a sale.
/// </summary>
public sealed class SaleHistoryNumberConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is Sale sale ? SalePresentation.Number(sale) : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
