/*
 * Validates the user dialog's fields without any I/O. Check returns the first broken rule in a
 * fixed order (name, email, password, roles), and MessageKey maps each result to the localization
 * key the dialog shows.
 */
namespace Valdarex.Ui.Core.Views.Users;

/// <summary>Resultado de validar el diálogo de usuario.</summary>
public enum UserRuleError
{
    None,
    NameRequired,
    EmailRequired,
    PasswordTooShort,
    RolesRequired,
    EmailTaken,
}

/// <summary>
/// Reglas de validación puras del diálogo de usuario, sin UI ni BD.
/// Usadas por el comando de confirmación de <see cref="UserDialogViewModel"/>.
/// <para>
/// <see cref="UserRuleError.EmailTaken"/> queda fuera de
/// <see cref="Check"/>: necesita consultar la BD, así que el VM lo
/// obtiene del predicado de unicidad async que recibe.
/// </para>
/// </summary>
public static class UserRules
{
    /// <summary>Primera regla violada (en orden), o <see cref="UserRuleError.None"/>.</summary>
    public static UserRuleError Check(
        string  name,
        string  email,
        string? password,
        bool    isEdit,
        int     roleCount)
    {
        // A null password is treated the same as an empty one.
        password ??= string.Empty;

        if (string.IsNullOrWhiteSpace(name)) return UserRuleError.NameRequired;
        if (string.IsNullOrWhiteSpace(email)) return UserRuleError.EmailRequired;
        // A new user always needs at least 6 characters. When editing, an empty password passes
        // because it means keep the current one, but any non-empty value must still reach 6. For
        // example, editing with "abc" fails, while creating with "" fails too.
        if ((!isEdit || password.Length > 0) && password.Length < 6)
            return UserRuleError.PasswordTooShort;
        // At least one role must be ticked.
        if (roleCount == 0) return UserRuleError.RolesRequired;

        return UserRuleError.None;
    }

    /// <summary>Clave de localización del mensaje de cada regla (vacía para None).</summary>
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
