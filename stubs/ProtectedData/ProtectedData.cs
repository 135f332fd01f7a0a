// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which only Windows has.
// It holds what CredentialService calls and does the real work: AES-GCM under a random per-user
// key kept in the user's profile, with the optional entropy bound in as associated data. Data
// protected under another key or with other entropy fails with a CryptographicException.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine,
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private static readonly Lazy<byte[]> UserKey = new(LoadOrCreateKey);

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var result = new byte[NonceSize + TagSize + userData.Length];
            using var aes = new AesGcm(UserKey.Value, TagSize);
            aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize),
                optionalEntropy);
            nonce.CopyTo(result, 0);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");
            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(UserKey.Value, TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }

        private static byte[] LoadOrCreateKey()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtectedData");
            var keyPath = Path.Combine(dir, "user.key");
            if (File.Exists(keyPath))
                return File.ReadAllBytes(keyPath);

            Directory.CreateDirectory(dir);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var stream = new FileStream(keyPath, new FileStreamOptions
                   {
                       Mode = FileMode.CreateNew,
                       Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                   }))
                stream.Write(key);
            return key;
        }
    }
}
