/*
 * Read-only description of a purchase format: optional identifier, name, units per format, display
 * label and whether decimal quantities are allowed.
 */
using System;

namespace Valdarex.Ui.Core.Views.Purchases;

public class FormatOption
{
    /// <summary>
    /// allowsDecimals defaults to true when omitted; other arguments are stored as given, with no
    /// checks.
    /// </summary>
    public FormatOption(Guid? formatId, string formatName, decimal unitsPerFormat, string displayName, bool allowsDecimals = true)
    {
        AllowsDecimals = allowsDecimals;
        FormatId = formatId;
        FormatName = formatName;
        UnitsPerFormat = unitsPerFormat;
        DisplayName = displayName;
    }

    public bool AllowsDecimals { get; }
    public Guid? FormatId { get; }
    public string FormatName { get; }
    public decimal UnitsPerFormat { get; }
    public string DisplayName { get; }
}
