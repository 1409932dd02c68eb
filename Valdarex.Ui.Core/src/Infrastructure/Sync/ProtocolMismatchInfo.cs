namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Que este cliente no habla el protocolo del servidor — cuál pide el servidor y desde cuándo.
/// </summary>
public sealed record ProtocolMismatchInfo(string Required, DateTime SinceUtc);
