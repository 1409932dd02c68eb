/*
 * Bit flags marking which sections and review conditions apply to a cost sheet. Each member uses
 * its own bit from 0 to 20, so members combine with |; Expenses has the same value as
 * BusinessExpenses.
 */
namespace Valdarex.Recipes.Enums;

using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.ValueObjects;

/// <summary>
/// With Flags, a combined value prints as its member names: Labor | Fuel is 1 + 4 = 5.
/// </summary>
[Flags]
public enum CostSheetSections
{
	None = 0,
	Labor = 1 << 0,
	BusinessExpenses = 1 << 1,
	Fuel = 1 << 2,
	Energy = 1 << 3,
	Water = 1 << 4,
	ProductionOverhead = 1 << 5,
	AdminOverhead = 1 << 6,
	Distribution = 1 << 7,
	Taxes = 1 << 8,
	AdjustedPrice = 1 << 9,
	ForeignRates = 1 << 10,
	VolumeDiffers = 1 << 11,
	Signers = 1 << 12,
	Vacations = 1 << 13,
	Row3Reviewed = 1 << 14,
	OverheadOverLimit = 1 << 15,
	VolumeNotBusiness = 1 << 16,
	ShareOverBusinessVolume = 1 << 17,
	RowPercentAndLines = 1 << 18,
	BaseOutdated = 1 << 19,
	BaseLaborReviewed = 1 << 20,

	// Another name callers use for the same stored value.
	Expenses = BusinessExpenses
}
