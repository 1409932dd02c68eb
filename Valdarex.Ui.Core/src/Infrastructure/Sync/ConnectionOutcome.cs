/*
 * Result records for connecting with an organisation code and for downloading the server's earlier
 * data. For a connection, an error value of None means success.
 */
using Valdarex.Ui.Core.Infrastructure.Auth;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>El resultado de pedir la conexión con el código de la organización.</summary>
public sealed record ConnectionOutcome(
    ServerError Error,
    string? OrganizationCode = null,
    ServerErrorDetail? Detail = null,
    Guid? OrganizationId = null,
    string? OrganizationName = null)
{
    /// <summary>
    /// Any value other than None, including a detail-free one, counts as a failure.
    /// </summary>
    public bool Succeeded => Error == ServerError.None;
}

/// <summary>El resultado de traer lo que el servidor tenía de antes.</summary>
public sealed record DownloadOutcome(bool Completed, int Users, int Pulled);
