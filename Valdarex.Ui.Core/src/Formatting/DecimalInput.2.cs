using System.Globalization;

namespace Valdarex.Ui.Core.Formatting;

/// <summary>
/// Reads a decimal typed by a user with either a dot or a comma as the decimal mark.
///
/// Rules:
///   * white space anywhere is ignored, and a leading minus makes the value negative;
///   * only ASCII digits, dots and commas are accepted;
///   * a single dot or comma is the decimal mark — "2,50" is 2.50;
///   * both a comma and a dot: the last one is the decimal mark, the other is thousands;
///   * several of the same mark and no other: they are thousands separators — "1.234.567";
///   * a trailing mark is not a number.
/// </summary>
public static class DecimalInput
{
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Spaces are not part of a number — strip them.
        var cleaned = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());

        var negative = false;
        if (cleaned.StartsWith('-'))
        {
            negative = true;
            cleaned = cleaned[1..];
        }

        if (cleaned.Length == 0)
        {
            return false;
        }

        // ASCII digits only: other digit scripts are refused.
        const string separators = ",.";
        if (!cleaned.All(c => (c is >= '0' and <= '9') || separators.Contains(c)))
        {
            return false;
        }

        if (!char.IsDigit(cleaned[0]) && cleaned[0] is not (',' or '.'))
        {
            return false;
        }

        if (!cleaned.Any(char.IsDigit))
        {
            return false;
        }

        var dots = cleaned.Count(c => c == '.');
        var commas = cleaned.Count(c => c == ',');

        string normalized;
        if (dots + commas == 0)
        {
            normalized = cleaned;
        }
        else if (dots > 0 && commas > 0)
        {
            // Both marks present: the last one is the decimal mark, the other is thousands.
            var decimalMark = cleaned.LastIndexOf('.') > cleaned.LastIndexOf(',') ? '.' : ',';
            var thousandsMark = decimalMark == '.' ? ',' : '.';

            if (cleaned.LastIndexOf(thousandsMark) > cleaned.LastIndexOf(decimalMark))
            {
                return false;
            }

            if (cleaned.Count(c => c == decimalMark) != 1)
            {
                return false;
            }

            normalized = cleaned.Replace(thousandsMark.ToString(), "").Replace(decimalMark, '.');
        }
        else if (dots + commas == 1)
        {
            // A single mark is the decimal mark, whichever it is.
            normalized = cleaned.Replace(',', '.');
        }
        else
        {
            // More than one of the same mark: "1.234.567".
            normalized = cleaned.Replace(".", "").Replace(",", "");
        }

        // A trailing mark is not a number: "1." would otherwise parse.
        if (normalized.EndsWith('.'))
        {
            return false;
        }

        if (!decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }

        value = negative ? -parsed : parsed;
        return true;
    }
}
