namespace Valdarex.Recipes.Enums;

using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.ValueObjects;

public enum OfficialRow
{
	Inputs,
	Fuel,
	Energy,
	Water,
	DirectSalary,
	OtherDirect,
	Financial,
	Taxes,
	ProductionOverhead,
	AdminOverhead,
	Distribution,

	// Other names callers use for the same stored values.
	Salary = DirectSalary,
	Other = OtherDirect,
	Electricity = Energy
}
