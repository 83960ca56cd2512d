// Stand-in for the BiT client library's Cryptography helper: AES with a key and an IV string, text in base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Clients.EvbeNor.Helpers
{
    public static class Cryptography
    {
        public static string Encrypt(string text, string key, string iv)
        {
            using (var aes = Create(key, iv))
            using (var encryptor = aes.CreateEncryptor())
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static string Decrypt(string cipherBase64, string key, string iv)
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(cipherBase64);
            }
            catch (FormatException ex)
            {
                throw new CryptographicException(ex.Message, ex);
            }

            using (var aes = Create(key, iv))
            using (var decryptor = aes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        private static Aes Create(string key, string iv)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var sha256 = SHA256.Create())
            using (var md5 = MD5.Create())
            {
                aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.IV = md5.ComputeHash(Encoding.UTF8.GetBytes(iv));
            }

            return aes;
        }
    }
}
