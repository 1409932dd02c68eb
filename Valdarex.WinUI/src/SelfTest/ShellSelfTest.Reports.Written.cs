// Helpers and checks of the self-test that its pieces call and no piece held, written from their callers.
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>The register table at a comfortable width: it is not compact, and the open
    /// row keeps its cashier, its "Cerrar caja" and its details button on their own columns.</summary>
    private static async Task<string?> RegisterTableComfortableAsync()
    {
        var (rig, unavailable) = await MountRegisterTableAsync(
            width: CashRegisterTable.CompactBelow + CashRegisterTable.CompactHysteresis + 100);
        if (rig is null)
        {
            return unavailable;
        }
        try
        {
            if (rig.Table.IsCompact)
            {
                return $"a {rig.Table.ActualWidth:0.#} DIP card is in compact mode";
            }
            var row = RowOf(rig.Table, rig.Open)!;
            if (!FindAllDescendants<TextBlock>(row).Any(t => t.Text == rig.Open.Cashier && IsShown(t, row)))
            {
                return $"the open row does not show its cashier \"{rig.Open.Cashier}\"";
            }
            if (!Shows(row, "CashRegisterTable.CloseShift"))
            {
                return "the open row does not show its close-shift button";
            }
            if (!Shows(row, "CashRegisterTable.Details"))
            {
                return "the open row does not show its details button";
            }
            return RowGeometry(row, rig.Table);
        }
        finally
        {
            rig.Window.Close();
        }
    }

    /// <summary>The register table at 470 DIP: compact, the open row's details button folds
    /// into its "..." menu and its "Cerrar caja" stays, all inside the card.</summary>
    private static async Task<string?> RegisterTableNarrowAsync()
    {
        var (rig, unavailable) = await MountRegisterTableAsync(width: 470);
        if (rig is null)
        {
            return unavailable;
        }
        try
        {
            if (!rig.Table.IsCompact)
            {
                return "a 470 DIP card is not in compact mode";
            }
            var row = RowOf(rig.Table, rig.Open)!;
            if (Shows(row, "CashRegisterTable.Details"))
            {
                return "at 470 DIP the open row still shows its details button instead of folding it into the menu";
            }
            if (!Shows(row, "CashRegisterTable.Overflow"))
            {
                return "at 470 DIP the open row has no visible \"...\" menu to hold its details";
            }
            if (!Shows(row, "CashRegisterTable.CloseShift"))
            {
                return "at 470 DIP the open row lost its close-shift button";
            }
            return RowGeometry(row, rig.Table);
        }
        finally
        {
            rig.Window.Close();
        }
    }
}
