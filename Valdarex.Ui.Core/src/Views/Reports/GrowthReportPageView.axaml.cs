/*
 * Immutable value records pair a currency or growth measure with its display label.
 */
using System;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// CurrencyId may be null.
/// </summary>
public sealed record GrowthFxChoice(Guid? CurrencyId, string Code, string Label);

public sealed record GrowthMeasureChoice(GrowthMeasure Value, string Label);
