namespace MyMailFinder.Services;

/// <summary>
/// Protects stored secrets with Windows DPAPI. The data is bound to the current Windows user, so
/// another user or machine cannot decrypt it.
/// </summary>
public static class CredentialService
{
    public static string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
            return string.Empty;

        var bytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        var encrypted = System.Security.Cryptography.ProtectedData.Protect(
            bytes,
            null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);

        return Convert.ToBase64String(encrypted);
    }

    public static string Decrypt(string encryptedBase64)
    {
        if (string.IsNullOrEmpty(encryptedBase64))
            return string.Empty;

        try
        {
            var encrypted = Convert.FromBase64String(encryptedBase64);
            var decrypted = System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted,
                null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);

            return System.Text.Encoding.UTF8.GetString(decrypted);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A value that cannot be unprotected, for example under another user, becomes empty
            // instead of throwing. Invalid Base64 still throws FormatException.
            return string.Empty;
        }
    }
}
