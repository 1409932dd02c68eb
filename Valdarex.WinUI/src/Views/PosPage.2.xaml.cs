/*
 * Gives the page's bindings helpers that turn values into display text and visibility: amounts
 * formatted to two decimals in the current culture, the localized label for the arrange button,
 * and bool-to-Visibility conversion in both directions.
 */
using System.Globalization;
using Valdarex.WinUI.Localization;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class PosPage
{
    /// <summary>Display string for a money amount.</summary>
    public static string FormatMoney(decimal amount)
        => amount.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>"Done" while arranging, "Arrange" otherwise.</summary>
    public static string ArrangeButtonText(bool isArranging)
        => Loc(isArranging ? "Str_POS_ArrangeDone" : "Str_POS_Arrange");

    /// <summary>
    /// True shows the element; false collapses it, so it takes no layout space.
    /// </summary>
    public Visibility ToVisibility(bool value)
        => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Inverse of ToVisibility: true collapses the element and false shows it.
    /// </summary>
    public Visibility HiddenWhile(bool value)
        => value ? Visibility.Collapsed : Visibility.Visible;
}
