/*
 * Holds the three separator settings: follow the culture, or force a point or a comma.
 */
namespace Valdarex.Ui.Core.Formatting;

/// <summary>
/// Which separator appears between whole and fractional digits, and which one the numeric
/// boxes accept while typed into. <see cref="Auto"/> takes it from the culture.
/// </summary>
public enum DecimalSeparatorChoice
{
    Auto,
    Point,
    Comma
}
