using System;

namespace Valdarex.WinUI.Responsive;

/// <summary>
/// Pure layout decisions for the sign-in screen. Width here means the width
/// of the surface the screen fills, not the window.
/// </summary>
public static class LoginLayout
{
    /// <summary>
    /// Content width from which account and module tiles sit side by side
    /// next to the identity panel.
    /// </summary>
    public const double TwoColumnMinWidth = 1100;

    /// <summary>
    /// Extra width needed to enter the side-by-side layout, so a width near
    /// the threshold does not switch layouts on every pixel of a drag.
    /// </summary>
    public const double Hysteresis = 16;

    /// <summary>
    /// Height of one tile row in the two-column layout.
    /// </summary>
    public const double RowTileHeight = 52;

    public const double RowTileSpacing = 6;

    /// <summary>
    /// The most accounts listed directly; beyond this the choice is made
    /// through a search field instead.
    /// </summary>
    public const int MaxListedAccounts = 6;

    /// <summary>
    /// Whether tiles sit side by side next to the identity panel. Narrower
    /// surfaces keep the stacked, page-scrolled layout.
    /// </summary>
    public static bool UseTwoColumns(double width, bool wasTwoColumns) =>
        width >= TwoColumnMinWidth + (wasTwoColumns ? 0 : Hysteresis);

    /// <summary>
    /// How the tiles render: rows in the two-column layout; stacked, big tiles
    /// until an account is picked and avatar tiles after.
    /// </summary>
    public static LoginTileFace TileFaceFor(bool twoColumns, bool accountPicked) =>
        !twoColumns ? (accountPicked ? LoginTileFace.Avatar : LoginTileFace.Big)
        : LoginTileFace.Row;

    /// <summary>Whether the picked account's identity row sits above the tiles.</summary>
    public static bool ShowIdentityRow(bool twoColumns, bool accountPicked) =>
        accountPicked && !twoColumns;

    /// <summary>
    /// The height cap of the tiles column's scroller for each tile face.
    /// </summary>
    public static double TilesMaxHeight(LoginTileFace face) => face switch
    {
        LoginTileFace.Row => 342,
        LoginTileFace.Avatar => 176,
        _ => 460,
    };

    /// <summary>
    /// The first clock face, in declaration order, whose needed height fits
    /// the available height; <see cref="LoginClockMode.Hidden"/> when none
    /// before it fits.
    /// </summary>
    public static LoginClockMode ClockModeFor(double availableHeight, Func<LoginClockMode, double> neededHeight)
    {
        foreach (var mode in Enum.GetValues<LoginClockMode>())
            if (mode == LoginClockMode.Hidden || neededHeight(mode) <= availableHeight)
                return mode;
        return LoginClockMode.Hidden;
    }

    /// <summary>
    /// Whether <paramref name="mode"/> is any face other than the first,
    /// roomiest one.
    /// </summary>
    public static bool IsTight(LoginClockMode mode) =>
        mode != default(LoginClockMode);
}
