namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// The rule a PIN is checked against, on the client, so the teller is told straight away when a PIN
/// will not do.
/// </summary>
public static class PinRules
{
    public const int MinimumLength = 4;
    public const int MaximumLength = 6;

    /// <summary>
    /// Four to six digits, not all the same digit, and not a run in which each digit steps by exactly
    /// one. A run is what every keypad produces when a hand sweeps across it. Reversed runs count as
    /// well: going backwards is no harder to do.
    /// </summary>
    public static PinCheck Check(string? pin)
    {
        if (pin is null || pin.Length is < MinimumLength or > MaximumLength || !pin.All(char.IsAsciiDigit))
            return PinCheck.BadShape;

        var repeated = pin.All(c => c == pin[0]);
        var ascending = Enumerable.Range(1, pin.Length - 1).All(i => pin[i] == pin[i - 1] + 1);
        var descending = Enumerable.Range(1, pin.Length - 1).All(i => pin[i] == pin[i - 1] - 1);

        return repeated || ascending || descending ? PinCheck.Trivial : PinCheck.Valid;
    }

    /// <summary>
    /// Which message the teller is shown, as one of the <c>Str_*</c> keys. Shape and triviality are
    /// different things to get wrong, and a teller handed a keypad has to be told which one it was.
    /// </summary>
    public static string ErrorKey(PinCheck check) => check switch
    {
        PinCheck.BadShape => "Str_Pin_BadShape",
        PinCheck.Trivial => "Str_Pin_Trivial",
        _ => string.Empty,
    };
}
