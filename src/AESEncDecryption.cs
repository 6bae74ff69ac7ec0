using System;
using System.Security.Cryptography;
using System.Text;

namespace ralteNex
{
    /// <summary>
    /// AES (CBC, PKCS7) over UTF-8 text, with Base64 cipher text. Key and IV are both derived from
    /// the key text, so the same text and key always give the same cipher text: rows are looked up
    /// by their encrypted mobile number.
    /// </summary>
    class AESEncDecryption
    {
        public string AesEncryptString(string plainText, string key)
        {
            using (Aes aes = CreateAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string AesDecryptString(string cipherText, string key)
        {
            using (Aes aes = CreateAes(key))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static Aes CreateAes(string key)
        {
            byte[] keyText = Encoding.UTF8.GetBytes(key);
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
                aes.Key = sha.ComputeHash(keyText);
            using (MD5 md5 = MD5.Create())
                aes.IV = md5.ComputeHash(keyText);
            return aes;
        }
    }
}
