/*
 * Protects text with Windows DPAPI for the current user, adding fixed entropy bytes, and returns
 * it as Base64. Decrypt reverses this. When the input is not Base64 or DPAPI rejects it, Decrypt
 * falls back to AES decryption of a two-part value. Empty input returns an empty string in both
 * directions.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using GSTCompliance.Application.Services;

namespace GSTCompliance.Infrastructure.Services
{
    public class EncryptionService : IEncryptionService
    {
        [SupportedOSPlatform("windows")]
        public string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return string.Empty;

            var data = Encoding.UTF8.GetBytes(plainText);
            var protectedBytes = ProtectedData.Protect(data, GetEntropy(), DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        [SupportedOSPlatform("windows")]
        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return string.Empty;

            try
            {
                var protectedBytes = Convert.FromBase64String(cipherText);
                // Unprotect succeeds only under the same Windows user profile and with the same
                // entropy bytes that Encrypt used.
                var plainBytes = ProtectedData.Unprotect(protectedBytes, GetEntropy(), DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (CryptographicException)
            {
                return DecryptLegacyAes(cipherText);
            }
            catch (FormatException)
            {
                return DecryptLegacyAes(cipherText);
            }
        }

        private static string DecryptLegacyAes(string cipherText)
        {
            // Expects a Base64 IV, a dot, then Base64 ciphertext; input without a dot returns an
            // empty string.
            var parts = cipherText.Split('.', 2);
            if (parts.Length != 2) return string.Empty;

            using var aes = Aes.Create();
            // The key is a 32-byte SHA-256 hash, so this is AES-256 with the default CBC mode and
            // PKCS7 padding.
            aes.Key = GetLegacyKey();
            aes.IV = Convert.FromBase64String(parts[0]);

            using var decryptor = aes.CreateDecryptor();
            var encryptedBytes = Convert.FromBase64String(parts[1]);
            var plainBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            return Encoding.UTF8.GetString(plainBytes);
        }

        private static byte[] GetEntropy()
        {
            return Encoding.UTF8.GetBytes("GSTCompliance.GstPortalCredentialVault.v1");
        }

        private static byte[] GetLegacyKey()
        {
            // The key depends on the machine and user names, so such values decrypt only where
            // both names match.
            var source = Environment.MachineName + "|" + Environment.UserName + "|GSTCompliance";
            return SHA256.HashData(Encoding.UTF8.GetBytes(source));
        }
    }
}
