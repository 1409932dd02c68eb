using Valdarex.POS;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.Expenses;

/// <summary>
/// A ready-made choice for the cover-period picker: the engine period plus the
/// human label the View displays. The period enum stays in Core; the label is the
/// Views' job.
/// </summary>
public sealed record ExpenseCoverChoice(ExpensePeriod Period, string Label);

/// <summary>
/// A ready-made recurrence choice: the engine rule plus its human label.
/// </summary>
public sealed record RecurrenceChoice(RecurrenceRule Rule, string Label);

/// <summary>
/// Display labels for persisted recurrence values. A stored template carries the
/// rule TEXT, so this parses it back through
/// <see cref="Valdarex.POS.RecurrenceRule.TryParse"/> and maps a well-formed rule to its
/// <c>Str_Expenses_Recurrence*</c> wording. An unrecognised rule text falls back to
/// the fixed label, so an older or hand-edited row can never crash the list.
/// </summary>
public static class RecurrenceLabels
{
    /// <summary>The wording for a rule, resolved from its display key.</summary>
    public static string Of(RecurrenceRule rule, ILocalizationService loc)
        => loc.Get(rule.Frequency == RecurrenceFrequency.Daily
            ? "Str_Expenses_RecurrenceDaily"
            : "Str_Expenses_RecurrenceMonthly");

    /// <summary>
    /// The wording for a stored rule text. Null, empty, or unparseable text resolves
    /// to <c>Str_Expenses_OriginFixed</c> — the conservative reading of a template
    /// whose rule cannot be read back.
    /// </summary>
    public static string OfText(string? text, ILocalizationService loc)
        => RecurrenceRule.TryParse(text, out var rule)
            ? Of(rule, loc)
            : loc.Get("Str_Expenses_OriginFixed");
}
