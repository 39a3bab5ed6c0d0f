using System.Security.Cryptography;
using System.Text;

namespace AAEmuLauncher;

/// <summary>
/// Шифруем пароль ключом пользователя Windows — расшифровать сможет только тот же
/// пользователь на той же машине. При смене компа или переустановке Windows
/// пароль придется ввести заново.
/// </summary>
internal static class Credentials
{
    /// <summary>
    /// Stored as Base64 so the encrypted bytes fit in a text setting.
    /// </summary>
    public static string Protect(string password) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    /// <summary>Null, если пароля нет или расшифровать не получилось.</summary>
    public static string? Unprotect(string stored)
    {
        // An empty value means nothing was saved, and DPAPI is not called.
        if (string.IsNullOrEmpty(stored)) return null;
        // FormatException covers a value that is not valid Base64. CryptographicException covers a
        // blob made by another user or machine.
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return null; // перенесли профиль на другой комп или Windows — попросим ввести снова
        }
    }
}
