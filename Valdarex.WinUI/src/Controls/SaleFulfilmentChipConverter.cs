/*
 * Turns a sale fulfilment stage into one chip property, chosen by the binding's converter
 * parameter string: "visibility", "background", "foreground" or "label". Brushes are looked up by
 * key in the application resources, and labels come from the localisation service.
 */
using System;
using Valdarex.POS.Enums;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Maps a <see cref="SaleFulfilment"/> to the order board's status chip: a warning fill and text
/// brush per stage with a danger treatment for Cancelled, visibility (collapsed once Delivered),
/// and the localised label.
/// </summary>
public sealed class SaleFulfilmentChipConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A value that is not a SaleFulfilment, null included, counts as Delivered, so the chip is
        // collapsed.
        var fulfilment = value is SaleFulfilment f ? f : SaleFulfilment.Delivered;
        bool cancelled = fulfilment == SaleFulfilment.Cancelled;

        // An unrecognised parameter gives an empty string rather than throwing.
        return parameter switch
        {
            "visibility" => fulfilment == SaleFulfilment.Delivered ? Visibility.Collapsed : Visibility.Visible,
            "background" => ResourceBrush(cancelled ? "DangerLightBrush" : "WarningLightBrush"),
            "foreground" => ResourceBrush(cancelled ? "DangerDarkBrush" : "WarningDarkBrush"),
            "label" => Label(fulfilment),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Conversion is one-way; a two-way binding back to the source throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();

    private static Brush ResourceBrush(string key) => (Brush)Application.Current.Resources[key];

    private static string Label(SaleFulfilment fulfilment)
    {
        string? key = fulfilment switch
        {
            SaleFulfilment.Pending => "Str_Orders_StatusPending",
            SaleFulfilment.InProgress => "Str_Orders_StatusInProgress",
            SaleFulfilment.Ready => "Str_Orders_StatusReady",
            SaleFulfilment.Delivered => "Str_Orders_StatusDelivered",
            SaleFulfilment.Cancelled => "Str_Orders_StatusCancelled",
            _ => null,
        };

        // An enum value with no mapped key gets an empty label.
        if (key is null)
            return string.Empty;

        // Without a localisation service, or when Get returns null, the raw key such as
        // "Str_Orders_StatusReady" is shown.
        return Localization.StrExtension.Localization?.Get(key) ?? key;
    }
}
