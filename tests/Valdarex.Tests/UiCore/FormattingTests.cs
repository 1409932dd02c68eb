/*
 * Checks how typed amounts are read and how the stored decimal-separator choice is applied.
 * DecimalInput accepts either a comma or a point as the decimal mark, with the other mark used for
 * grouping. NumberFormatPreference turns the choice into stored text and back, and when a
 * separator is forced it formats with a changed copy of the culture.
 */
using System.Globalization;
using Valdarex.Ui.Core.Formatting;
using Xunit;

namespace Valdarex.Tests.UiCore;

/// <summary>How typed amounts are read and how the chosen decimal separator is applied.</summary>
public sealed class FormattingTests
{
    /// <summary>
    /// When both marks appear, the last one is the decimal mark, as in 1.234,56 and 1,234.56. A
    /// repeated point, as in 1.234.567, is grouping, and a space groups too.
    /// </summary>
    [Theory]
    [InlineData("12", 12)]
    [InlineData("1,5", 1.5)]
    [InlineData("1.5", 1.5)]
    [InlineData(",5", 0.5)]
    [InlineData("1.234,56", 1234.56)]
    [InlineData("1,234.56", 1234.56)]
    [InlineData("1.234.567", 1234567)]
    [InlineData("1 000,25", 1000.25)]
    [InlineData("-2,5", -2.5)]
    public void A_typed_amount_is_read_in_either_separator_convention(string text, double expected)
    {
        Assert.True(DecimalInput.TryParse(text, out var value));
        Assert.Equal((decimal)expected, value);
    }

    /// <summary>
    /// Text is refused when it has no digits, a trailing separator, letters, or marks in an order
    /// that fits neither convention; the value is then left at zero.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("-")]
    [InlineData(",.")]
    [InlineData("5,")]
    [InlineData("12a")]
    [InlineData("1.234,5.6")]
    [InlineData("1,2,3.4,5")]
    public void Text_that_is_not_one_unambiguous_number_is_refused(string? text)
    {
        Assert.False(DecimalInput.TryParse(text, out var value));
        Assert.Equal(0m, value);
    }

    [Theory]
    [InlineData(".", DecimalSeparatorChoice.Point)]
    [InlineData(",", DecimalSeparatorChoice.Comma)]
    [InlineData("auto", DecimalSeparatorChoice.Auto)]
    [InlineData(null, DecimalSeparatorChoice.Auto)]
    [InlineData("x", DecimalSeparatorChoice.Auto)]
    public void The_stored_separator_reads_back_as_the_choice(string? payload, DecimalSeparatorChoice choice)
    {
        // Missing or unknown text reads as Auto, and serializing any choice and parsing it again
        // gives the same choice back.
        Assert.Equal(choice, NumberFormatPreference.Parse(payload));
        Assert.Equal(choice, NumberFormatPreference.Parse(NumberFormatPreference.Serialize(choice)));
    }

    [Fact]
    public void A_forced_separator_changes_a_copy_of_the_language_culture_and_auto_keeps_it()
    {
        var spanish = CultureInfo.GetCultureInfo("es-ES");

        // Forcing the point on Spanish gives a culture that groups with a comma and uses a point
        // as the decimal mark, for currency too. The shared Spanish culture keeps its comma, and
        // Auto hands back that same instance.
        var point = NumberFormatPreference.Apply(spanish, DecimalSeparatorChoice.Point);

        Assert.Equal("1,234.5", 1234.5m.ToString("#,##0.0", point));
        Assert.Equal(".", point.NumberFormat.CurrencyDecimalSeparator);
        Assert.Equal(",", spanish.NumberFormat.NumberDecimalSeparator);
        Assert.Same(spanish, NumberFormatPreference.Apply(spanish, DecimalSeparatorChoice.Auto));
        Assert.Equal("1.234,5", 1234.5m.ToString("#,##0.0",
            NumberFormatPreference.Apply(CultureInfo.GetCultureInfo("en-US"), DecimalSeparatorChoice.Comma)));
    }
}
