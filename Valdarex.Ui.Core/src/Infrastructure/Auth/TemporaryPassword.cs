namespace Valdarex.Ui.Core.Infrastructure.Auth;

using System.Security.Cryptography;

// A handover password for a newly created account, generated on the device that creates the
// record and never taken from typing. The generated password is shown once, and the account it
// is stored under is flagged so that its owner replaces it at first sign-in.
public static class TemporaryPassword
{
    // Letters and digits, minus the ones that are mistaken for one another when written down.
    private const string Alphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public const int Length = 12;

    public static string Generate()
    {
        var chars = new char[Length];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        return new string(chars);
    }
}
