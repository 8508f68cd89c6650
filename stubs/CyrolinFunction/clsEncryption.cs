// Stand-in for clsEncryption of the maker's CyrolinFunction library, which no registry serves.
// Only AesDecryptString, the one member the service calls, is here.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyrolinFunction
{
    public class clsEncryption
    {
        /// <summary>
        /// Decrypts base64 AES-256-CBC text (PKCS7 padding, zero IV) whose key is the SHA-256 of
        /// the key text; returns the UTF-8 plain text.
        /// </summary>
        public string AesDecryptString(string cipherText, string key)
        {
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.IV = new byte[16];
                byte[] cipher = Convert.FromBase64String(cipherText);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }
    }
}
