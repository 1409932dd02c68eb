using Valdarex.Auth.Entities;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Outcome of a PIN attempt: whether it succeeded and, if not, the message
/// to show the operator.
/// </summary>
public sealed record PinOutcome(bool Pinned, string? Error);
