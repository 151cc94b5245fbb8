using System;
using System.Security.Cryptography;
using System.Text;

namespace Echo.Shared.Api
{
    /// <summary>
    /// Encrypts the data exchanged with the Echo platform and stored in the local cache (AES-256-CBC, Base64).
    /// The same text always gives the same cipher, so encrypted values can be compared.
    /// </summary>
    public static class EncryptionUtility
    {
        private static readonly byte[] Key = Hash("echo-platform-key", 32);
        private static readonly byte[] IV = Hash("echo-platform-iv", 16);

        public static string EncryptString(this string text)
        {
            return Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(text ?? string.Empty), true));
        }

        public static string DecryptString(this string cipher)
        {
            return Encoding.UTF8.GetString(Transform(Convert.FromBase64String(cipher), false));
        }

        /// <summary>
        /// Encrypts a name into a form that can be used as a file or folder name.
        /// </summary>
        public static string EncryptPath(string path)
        {
            return EncryptString(path).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Transform(byte[] data, bool encrypt)
        {
            using Aes aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            using ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
            return transform.TransformFinalBlock(data, 0, data.Length);
        }

        private static byte[] Hash(string seed, int length)
        {
            using SHA256 sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            Array.Resize(ref hash, length);
            return hash;
        }
    }
}
