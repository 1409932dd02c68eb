using System.Globalization;
using Valdarex.Recipes.Entities;

namespace Valdarex.Recipes;

/// <summary>
/// One person signing a cost sheet — the login account (when known), the name and the job title
/// at the moment of printing.
/// </summary>
/// <remarks>
/// The name and title are <i>stamped</i>, not resolved: a sheet printed on 2024 must keep saying
/// 2024's signer, and <c>User</c> has no position at all. Re-reading the account when the sheet is
/// reopened would silently rewrite history.
/// </remarks>
public sealed record CostSheetSigner(Guid UserId, string Name, string JobTitle);

/// <summary>
/// Who signs a cost sheet — "PREPARO" and "AUTORIZÓ" — and the month-year line under those names.
/// </summary>
/// <remarks>
/// The legal contents of a form are the <c>CostSheetStandardType</c> catalogue's business; this
/// class only knows *where* a signer's data lives on the entity and how the month-year line is
/// spelled. That keeps the report thin and keeps the rules out of Razor.
/// </remarks>
public static class CostSheetSigners
{
    /// <summary>Stamps who prepared and who authorized on the entity. Null clears that role.</summary>
    public static void Apply(CostSheet sheet, CostSheetSigner? preparedBy, CostSheetSigner? approvedBy)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        sheet.PreparedByUserId = preparedBy?.UserId;
        sheet.PreparedByName = Clean(preparedBy?.Name);
        sheet.PreparedByPosition = Clean(preparedBy?.JobTitle);

        sheet.ApprovedByUserId = approvedBy?.UserId;
        sheet.ApprovedByName = Clean(approvedBy?.Name);
        sheet.ApprovedByPosition = Clean(approvedBy?.JobTitle);
    }

    /// <summary>
    /// The month-year line under the signature names, e.g. "OCTUBRE 2025".
    /// </summary>
    /// <remarks>
    /// Built from the sheet's publication date — the day the figures in the grid became the
    /// version's face. A sheet still in draft has no publication date, so the caller's clock fills
    /// in (the print is then the publication). Spanish names are spelled out in the caller's
    /// culture rather than through whatever the OS happens to use.
    /// </remarks>
    public static string MonthAndYear(CostSheet sheet, DateTime nowUtc, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        var stamp = (sheet.PublishedAt ?? nowUtc).ToLocalTime();
        return $"{culture.DateTimeFormat.GetMonthName(stamp.Month).ToUpper(culture)} {stamp.Year.ToString(culture)}";
    }

    private static string? Clean(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
