using Valdarex.Auth.Entities;

namespace Valdarex.Ui.Core.Views.Users;

/// <summary>
/// Synchronous business-rule validation for the user create/edit dialog.
/// </summary>
public static class UserRules
{
    /// <summary>
    /// Checks name, email, password, and role-count, returning the first failing rule in that order.
    /// </summary>
    /// <param name="isEdit">True when editing an existing user - the password length check only
    /// applies when a new password was actually typed, mirroring how an edit leaves the password
    /// field blank to mean "keep the current one".</param>
    public static UserRuleError Check(string name, string email, string? password, bool isEdit, int roleCount)
    {
        password ??= string.Empty;

        if (string.IsNullOrWhiteSpace(name))
            return UserRuleError.NameRequired;

        if (string.IsNullOrWhiteSpace(email))
            return UserRuleError.EmailRequired;

        if ((!isEdit || password.Length > 0) && password.Length < 6)
            return UserRuleError.PasswordTooShort;

        if (roleCount == 0)
            return UserRuleError.RolesRequired;

        return UserRuleError.None;
    }

    public static string MessageKey(UserRuleError error) => error switch
    {
        UserRuleError.NameRequired     => "Str_Products_NameRequired",
        UserRuleError.EmailRequired    => "Str_Users_EmailRequired",
        UserRuleError.PasswordTooShort => "Str_Users_PasswordTooShort",
        UserRuleError.RolesRequired    => "Str_Users_RolesRequired",
        UserRuleError.EmailTaken       => "Str_Users_EmailDuplicate",
        _                              => string.Empty,
    };
}
