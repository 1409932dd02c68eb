namespace Valdarex.Ui.Core.Infrastructure.Auth;

// The ONE place a `ServerError` becomes text a person reads. A client only needs an accurate top-level
// switch over the error classes that have an operator-facing wording — anything unfamiliar falls back
// to the generic unexpected-answer text.
public static class ServerErrorKeys
{
    public static string For(ServerError error) => error switch
    {
        ServerError.Unreachable => "Str_Server_Error_Unreachable",
        ServerError.MultiDeviceRequired => "Str_Server_Error_MultiDeviceRequired",
        ServerError.LicenseInvalid or ServerError.LicenseRequired => "Str_Server_Error_LicenseInvalid",
        ServerError.LicenseWrongOrganization => "Str_Server_Error_LicenseWrongOrganization",
        ServerError.InvalidDeviceCredential => "Str_Server_Error_InvalidDeviceCredential",
        ServerError.DeviceRevoked => "Str_Server_Error_DeviceRevoked",
        ServerError.OrganizationAlreadyRegistered => "Str_Server_Error_OrganizationAlreadyRegistered",
        ServerError.DeviceBelongsToAnotherOrganization => "Str_Server_Error_DeviceBelongsToAnotherOrganization",
        ServerError.CurrentCredentialRequired => "Str_Server_Error_CurrentCredentialRequired",
        ServerError.OrganizationSuspended => "Str_Server_Error_OrganizationSuspended",
        ServerError.TooManyAttempts => "Str_Server_Error_TooManyAttempts",
        ServerError.FullEmailRequired => "Str_Login_FullEmailRequired",
        ServerError.InvalidCredentials => "Str_Server_Error_InvalidCredentials",
        _ => "Str_Server_Error_Unexpected"
    };
}
