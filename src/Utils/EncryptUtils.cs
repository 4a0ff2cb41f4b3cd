using OBRIVIA.Updater.Models;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace OBRIVIA.Updater.Utils
{
    /// <summary>
    /// Provides utility methods for generating encryptation keys and encrypting or decrypting strings using AES.
    /// </summary>
    public class EncryptUtils
    {
        #region Methods

        /// <summary>
        /// Create an encryptation key derived from the session cookie.
        /// </summary>
        /// <param name="callback">The model of the server Obrivia recieves response after realizing an operation.</param>
        /// <returns>The SHA-256 hash of the session cookie, used as the key.</returns>
        public static byte[] GenerateEncryptationKey(StatusCallback callback)
        {
            callback.Headers.TryGetValue(".AspNet.SharedCookie", out string? sessionId);

            if (sessionId == null)
            {
                throw new ArgumentNullException("Cannot obtain Encryptation key from application with no session.");
            }

            using var sha256 = SHA256.Create();
            // The 32-byte hash gives an AES-256 key. Only the same cookie value reproduces it.
            return sha256.ComputeHash(Encoding.UTF8.GetBytes(sessionId));
        }

        /// <summary>
        /// Encrypts a plain text string using AES encryptation.
        /// </summary>
        /// <param name="plainText">The text to encrypt.</param>
        /// <param name="key">The encryptation key to use.</param>
        /// <returns>A Base64-encoded string representing the encrypted data.</returns>
        public static string Encrypt(string plainText, byte[] key)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            // A new IV is made on each call, so equal texts encrypt differently.
            aes.GenerateIV();
            var iv = aes.IV;

            using var encryptor = aes.CreateEncryptor();
            using var ms = new MemoryStream();
            // The inner block must close before ms.ToArray so the CryptoStream writes its final
            // padded block; reading earlier would drop the last block.
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var sw = new StreamWriter(cs))
            {
                sw.Write(plainText);
            }

            byte[] encryptedBytes = ms.ToArray();
            // The output is the 16-byte IV followed by the ciphertext, which is the layout Decrypt
            // expects. For example, 5 bytes of text pad to one 16-byte block, giving 32 bytes, or
            // 44 Base64 characters.
            byte[] result = new byte[iv.Length + encryptedBytes.Length];
            Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
            Buffer.BlockCopy(encryptedBytes, 0, result, iv.Length, encryptedBytes.Length);
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// Decrypts a Base64-encoded string using AES decryptation.
        /// </summary>
        /// <param name="encryptedText">The encrypted text to decrypt.</param>
        /// <param name="key">The decryptation key to use.</param>
        /// <returns>The decrypted plain text string.</returns>
        public static string Decrypt(string encryptedText, byte[] key)
        {
            var fullCipher = Convert.FromBase64String(encryptedText);
            var iv = new byte[16];
            // Input shorter than 16 bytes makes this length negative, and the allocation throws.
            var cipher = new byte[fullCipher.Length - 16];

            Buffer.BlockCopy(fullCipher, 0, iv, 0, 16);
            Buffer.BlockCopy(fullCipher, 16, cipher, 0, cipher.Length);

            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(cipher);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);
            return sr.ReadToEnd();
        }

        #endregion Methods
    }
}
