/*
 * Numbers the new-business steps from 1, so Name is 1 and Done is 6.
 */
namespace Valdarex.Ui.Core.Operator;

/// <summary>The steps of creating a new business, in order.</summary>
public enum NewBusinessStep
{
    Name = 1,
    Currencies,
    Administrator,
    License,
    Summary,
    Done
}
