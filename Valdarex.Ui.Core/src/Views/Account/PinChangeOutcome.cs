/*
 * Saved, then four refusals: bad shape, trivial, wrong current PIN, or not allowed.
 */
namespace Valdarex.Ui.Core.Views.Account;

/// <summary>Why a PIN change stopped short of changing anything.</summary>
public enum PinChangeOutcome
{
    Saved,
    BadShape,
    Trivial,
    CurrentIncorrect,
    NotAllowed
}
