// Stand-in for the platform's server-side encryption: the algorithm of the project's EncryptionUtility (AES-256-CBC, key and IV from SHA-256 of fixed seeds, Base64).
using System;
using System.Security.Cryptography;
using System.Text;

namespace EchoBackend
{
    internal static class BackendCrypto
    {
        private static readonly byte[] Key = Hash("echo-platform-key", 32);
        private static readonly byte[] IV = Hash("echo-platform-iv", 16);

        public static string Encrypt(string text)
        {
            return Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(text ?? string.Empty), true));
        }

        public static string Decrypt(string cipher)
        {
            return Encoding.UTF8.GetString(Transform(Convert.FromBase64String(cipher), false));
        }

        /// <summary>Decrypts the text when it is a cipher of this algorithm; returns false for plain text.</summary>
        public static bool TryDecrypt(string cipher, out string text)
        {
            text = null;
            if (string.IsNullOrWhiteSpace(cipher))
            {
                return false;
            }

            try
            {
                text = Decrypt(cipher.Trim());
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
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
