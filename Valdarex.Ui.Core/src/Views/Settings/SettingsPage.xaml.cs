using Valdarex.Ui.Core.Services.Backup;

namespace Valdarex.Ui.Core.Views.Settings;

/// <summary>backup row: file plus display texts for date, size and kind.</summary>
public record BackupRow(BackupFile File, string When, string Size, string Kind);

/// <summary>cost & margin formula option: stable key + display label.</summary>
public record CostMarginFormulaOption(string Value, string Label);

/// <summary>cost sheet activity option: stable key + display label.</summary>
public record CostSheetActivityOption(string Value, string Label);

/// <summary>out-of-stock selling policy — stable key + display label.</summary>
public record OutOfStockOption(string Value, string Label);

/// <summary>decimal separator option — stable key + display label.</summary>
public record DecimalSeparatorOption(string Value, string Label);

/// <summary>ui language option - bcp 47 code + display label.</summary>
public record LanguageOption(string Code, string Label);

/// <summary>color theme option — stable key + display label.</summary>
public record ThemeOption(string Key, string Label);
