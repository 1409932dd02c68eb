namespace Valdarex.Ui.Core.Formatting;

using System.Globalization;

public static class DecimalInput
{
    /// <summary>
    /// Reads a decimal in either of the two separator conventions in use, rather than
    /// only the current culture's.
    ///
    /// When both a point and a comma appear, the one that appears last is the decimal mark
    /// and the other must be a thousands mark, so a number can mean only one thing. A single
    /// separator is read as the decimal mark; several of the same kind are read as grouping.
    /// </summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var source = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var negative = false;

        if (source.StartsWith('-'))
        {
            negative = true;
            source = source[1..];
        }

        if (source.Length == 0)
        {
            return false;
        }

        if (!source.All(c => char.IsAsciiDigit(c) || c == ',' || c == '.'))
        {
            return false;
        }

        // A number starts with a digit or a separator.
        if (!char.IsAsciiDigit(source[0]) && source[0] is not (',' or '.'))
        {
            return false;
        }

        // Separators alone are not a number.
        if (!source.Any(char.IsAsciiDigit))
        {
            return false;
        }

        var points = source.Count(c => c == '.');
        var commas = source.Count(c => c == ',');

        string normalized;

        if (points + commas == 0)
        {
            normalized = source;
        }
        else if (points > 0 && commas > 0)
        {
            var decimalMark = source.LastIndexOf('.') > source.LastIndexOf(',') ? '.' : ',';
            var groupMark = decimalMark == '.' ? ',' : '.';

            // The separator that appears last decides the shape, and the other must be a
            // thousands mark - so a number can mean only one thing.
            if (source.LastIndexOf(groupMark) > source.LastIndexOf(decimalMark) || source.Count(c => c == decimalMark) != 1)
            {
                return false;
            }

            normalized = source.Replace(groupMark.ToString(), string.Empty).Replace(decimalMark, '.');
        }
        else if (points + commas == 1)
        {
            normalized = source.Replace(',', '.');
        }
        else
        {
            normalized = source.Replace(".", string.Empty).Replace(",", string.Empty);
        }

        if (normalized.EndsWith('.'))
        {
            return false;
        }

        if (!decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var magnitude))
        {
            return false;
        }

        value = negative ? -magnitude : magnitude;
        return true;
    }
}
