using Valdarex.Auth.Entities;
using Valdarex.Auth.Models;
using System;
using System.Collections.Generic;

namespace Valdarex.Auth.Abstractions
{
    // Contrato sobre el token de sesión. Genérico a propósito: el formato concreto es
    // un detalle de la implementación; el servicio emite el token con el usuario, el deviceId y los
    // permisos de la sesión, lo valida y genera tokens de refresco.
    public interface ITokenService
    {
        TokenResult GenerateToken(User user, Guid deviceId, IEnumerable<String> permissionKeys);
        Boolean ValidateToken(String token, out AuthClaims claims);
        String GenerateRefreshToken();
    }
}
