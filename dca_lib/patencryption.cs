/*
 * Encrypts and decrypts strings with AES in CBC mode with PKCS7 padding, using a key made from the
 * UTF-8 bytes of a static string. The Base64 output carries the 16-byte IV ahead of the
 * ciphertext, and DecryptString reads it back from there.
 */
using System.Linq;
using System.Text;

namespace dca_lib
{
    internal class patencryption
    {
        private static string key = "YOUR_ENCRYPTION_KEY_HERE";
        public static string EncryptString(string plainText)
        {
            using var aes = System.Security.Cryptography.Aes.Create();
            // AES accepts only 16-, 24- or 32-byte keys; setting any other length throws a
            // CryptographicException.
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.Mode = System.Security.Cryptography.CipherMode.CBC;
            aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

            // Aes.Create generates a fresh random IV, so the same plaintext encrypts differently
            // each time.
            var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
            using var ms = new System.IO.MemoryStream();
            ms.Write(aes.IV, 0, aes.IV.Length);
            using var cs = new System.Security.Cryptography.CryptoStream(ms, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);
            // Closing the writer closes the CryptoStream, which writes the final padded block
            // before ms.ToArray reads the buffer.
            using (var sw = new System.IO.StreamWriter(cs))
            {
                sw.Write(plainText);
            }

            var result = ms.ToArray();
            return Convert.ToBase64String(result);
        }

        public static string DecryptString(string cipherText)
        {
            var fullCipher = Convert.FromBase64String(cipherText);

            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.Mode = System.Security.Cryptography.CipherMode.CBC;
            aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            // The first 16 bytes are the IV written by EncryptString, and the rest is the
            // ciphertext.
            aes.IV = fullCipher.Take(16).ToArray();

            var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            using var ms = new System.IO.MemoryStream(fullCipher.Skip(16).ToArray());
            using var cs = new System.Security.Cryptography.CryptoStream(ms, decryptor, System.Security.Cryptography.CryptoStreamMode.Read);
            using var sr = new System.IO.StreamReader(cs);

            return sr.ReadToEnd();
        }
    }
}
