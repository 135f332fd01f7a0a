/*
 * Turns a password into a Base64 string protected with Windows DPAPI for the current user, and
 * reverses it. Both directions mix in the same fixed entropy bytes, so only that user, with that
 * entropy, can read the value back.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MyMailFinder.Services
{
    public static class CredentialService
    {
        /// <summary>
        /// Changing this string makes every stored credential undecryptable, and Decrypt then
        /// returns an empty string for each of them.
        /// </summary>
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("MyMailFinder.Credential.v1");

        public static string Encrypt(string plainText)
        {
            // Null and empty both map to an empty string, so an empty password round-trips through
            // Decrypt as empty.
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            // CurrentUser scope ties the ciphertext to the Windows user account running the
            // process.
            var cipherBytes = ProtectedData.Protect(plainBytes, _entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipherBytes);
        }

        /// <summary>
        /// Throws on malformed Base64. Data protected by another user or entropy gives an empty
        /// string instead of throwing.
        /// </summary>
        public static string Decrypt(string? cipherBase64)
        {
            if (string.IsNullOrEmpty(cipherBase64))
                return string.Empty;
            // Sits outside the try, so a FormatException from bad Base64 still reaches the caller.
            var cipherBytes = Convert.FromBase64String(cipherBase64);
            try
            {
                var plainBytes = ProtectedData.Unprotect(cipherBytes, _entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (CryptographicException)
            {
                // A wrong user, a wrong entropy or corrupted bytes all end here, which is
                // indistinguishable from an empty stored password.
                return string.Empty;
            }
        }
    }
}
