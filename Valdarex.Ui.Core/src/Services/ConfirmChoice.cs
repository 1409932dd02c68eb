/*
 * The result of a two-choice confirmation: cancelled, or the first or second button.
 */
namespace Valdarex.Ui.Core.Services;

/// <summary>Which button of a two-choice confirmation was picked.</summary>
public enum ConfirmChoice
{
    Cancel,
    First,
    Second
}
