using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZALDETIX
{
    /// <summary>
    /// Encrypt and decrypt strings with AES, the key derived from a shared secret
    /// </summary>
    public static class EncryptStringAes
    {
        /// <summary>
        /// Salt for the key derivation
        /// </summary>
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("Belverex.ZALDETIX");

        /// <summary>
        /// Encrypt a string, the result is base64 of the IV followed by the cipher text
        /// </summary>
        /// <param name="plainText">Text to encrypt</param>
        /// <param name="sharedSecret">Shared secret</param>
        /// <returns>Encrypted text</returns>
        public static string EncryptString(string plainText, string sharedSecret)
        {
            using (var aes = CreateAes(sharedSecret))
            using (var memoryStream = new MemoryStream())
            {
                memoryStream.Write(aes.IV, 0, aes.IV.Length);
                using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var data = Encoding.UTF8.GetBytes(plainText);
                    cryptoStream.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// Decrypt a string made by EncryptString
        /// </summary>
        /// <param name="cipherText">Encrypted text</param>
        /// <param name="sharedSecret">Shared secret</param>
        /// <returns>Plain text</returns>
        public static string DecryptString(string cipherText, string sharedSecret)
        {
            var data = Convert.FromBase64String(cipherText);
            using (var aes = CreateAes(sharedSecret))
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
            }
        }

        /// <summary>
        /// AES with a key derived from the shared secret and a new IV
        /// </summary>
        private static Aes CreateAes(string sharedSecret)
        {
            var aes = Aes.Create();
            using (var key = new Rfc2898DeriveBytes(sharedSecret, Salt, 1000))
                aes.Key = key.GetBytes(aes.KeySize / 8);
            return aes;
        }
    }
}
