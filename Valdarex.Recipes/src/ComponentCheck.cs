/*
 * Result of a component check: Ok or one of four refusals.
 */
namespace Valdarex.Recipes;

public enum ComponentCheck
{
	Ok,
	Cycle,
	TooDeep,
	NotPublished,
	NotAllowed
}
