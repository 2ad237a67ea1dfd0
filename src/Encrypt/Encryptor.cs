using System;
using System.Security.Cryptography;
using System.Text;

namespace Encrypt
{
    /// <summary>
    /// Шифрование токена для middleware M-Pesa (AES, ключ общий с middleware).
    /// </summary>
    public static class Encryptor
    {
        private const string SharedKey = "MPesaC2BMiddlewareSharedKey";

        /// <summary>
        /// Шифрует строку; результат в Base64 и одинаков для одной строки.
        /// </summary>
        public static string Encrypt(string text)
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(SharedKey));
                aes.IV = new byte[16];
                using (var encryptor = aes.CreateEncryptor())
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
        }
    }
}
