using System.Globalization;

namespace Valdarex.Finance;

/// <summary>
/// Rounding of prices down to a configurable step.
/// Setting key: app/price_rounding_step (JSON scalar, e.g. "10").
/// </summary>
public static class PriceRounding
{
    public const string SettingGroup = "app";
    public const string SettingName  = "price_rounding_step";

    public const  decimal DefaultStep = 10m;

    public static readonly IReadOnlyList<decimal> Options =
        [0m, 1m, 5m, 10m, 50m, 100m];

    public static decimal ParseStep(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return DefaultStep;
        }

        return decimal.TryParse(payload.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var step)
            ? Math.Max(0m, step)
            : DefaultStep;
    }

    public static string SerializeStep(decimal step) =>
        Math.Max(0m, step).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Down to step multiple; amount rounded to 2 decimals for step ≤ 0.</summary>
    public static decimal Floor(decimal amount, decimal step)
    {
        var rounded2 = Math.Round(amount, 2);
        if (step <= 0m || amount <= 0m)
        {
            return rounded2;
        }

        var result = Math.Floor(amount / step) * step;
        return result <= 0m ? rounded2 : result;
    }
}
