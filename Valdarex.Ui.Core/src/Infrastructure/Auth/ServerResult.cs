using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// The server's answer: the body when it succeeded, otherwise a classified error the login screen
/// can say something true about — including, for a name that exists in several organizations, which
/// ones it exists in.
/// </summary>
public sealed record ServerResult<T>(T? Value, ServerError Error, ServerErrorDetail? Detail = null)
    where T : class
{
    public bool Succeeded => Error == ServerError.None && Value is not null;
}

/// <summary>
/// What a server error says beyond its class: which few organizations a name can be in, or how long
/// to wait. Null when there is nothing more specific than "wrong name or PIN" to say.
/// </summary>
public sealed record ServerErrorDetail(
    Guid? OrganizationId,
    string? OrganizationName,
    IReadOnlyList<OrganizationChoice>? Organizations = null,
    int? RetryAfterSeconds = null,
    string? RequiredProtocol = null);

/// <summary>An organization like the one that was typed, for the teller to pick from.</summary>
public sealed record OrganizationChoice(string Code, string Name);

/// <summary>Builds results without spelling the two type arguments.</summary>
public static class ServerResult
{
    public static ServerResult<T> Ok<T>(T value) where T : class => new(value, ServerError.None);

    public static ServerResult<T> Fail<T>(ServerError error, ServerErrorDetail? detail = null)
        where T : class => new(null, error, detail);
}
