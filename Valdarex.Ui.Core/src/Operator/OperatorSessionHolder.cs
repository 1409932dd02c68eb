namespace Valdarex.Ui.Core.Operator;

/// <summary>Holds the operator session key for the lifetime of a run.</summary>
public sealed class OperatorSessionHolder
{
    public string? Key { get; set; }
}
