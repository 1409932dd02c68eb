/*
 * Price rounding direction, with explicit values Down 0, Nearest 1, Up 2.
 */
namespace Valdarex.Recipes.Enums;

public enum PriceRounding
{
	Up = 2,
	Nearest = 1,
	Down = 0
}
