namespace Valdarex.Ui.Core.Views.Settings;

/// <summary>
/// Represents a costing sheet activity option.
/// </summary>
public record CostSheetActivityOption(string Value, string Label);

/// <summary>
/// Represents an out of stock option.
/// </summary>
public record OutOfStockOption(string Value, string Label);

/// <summary>
/// Represents a decimal separator.
/// </summary>
public record DecimalSeparatorOption(string Value, string Label);

/// <summary>
/// Represents a language option.
/// </summary>
public record LanguageOption(string Code, string Label);

/// <summary>
/// Represents a theme option.
/// </summary>
public record ThemeOption(string Key, string Label);

/// <summary>
/// Represents a ticket printer option.
/// </summary>
public sealed record TicketPrinterOption(string Value, string Label);
