/*
 * Holds one row of an official table with base and new text; the command alone decides whether it
 * offers a parameter.
 */
using System.Windows.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public record OfficialRowItem(string Number, string Label, string BaseText, string NewText, bool IsTotal)
{
    public string ParamKey { get; init; } = string.Empty;
    public string ParamText { get; init; } = string.Empty;
    public ICommand OpenCommand { get; init; }
    public bool HasParam => OpenCommand != null;
    /// <summary>
    /// Because ParamText defaults to empty, its text shows only once set, whether or not the row
    /// has a command.
    /// </summary>
    public bool HasParamText => ParamText.Length > 0;
}
