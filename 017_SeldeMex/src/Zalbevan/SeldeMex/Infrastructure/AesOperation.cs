/*
 * Turns a string into Base64 AES ciphertext and back. Both methods take the key from the UTF-8
 * bytes of Resources.LocalPath and use the same fixed 16-byte IV, so DecryptString only reverses
 * text made with that key and IV. Aes.Create's default CBC mode with PKCS7 padding applies to both
 * directions.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Zalbevan.SeldeMex.Properties;

namespace Zalbevan.SeldeMex.Infrastructure
{
    internal class AesOperation
    {
        internal static string EncryptString(string plainText)
        {
            ICryptoTransform encryptor = default; 
            byte[] iv = new byte[16];
            byte[] encrypted;

            using (Aes aesAlg = Aes.Create())
            {
                // Aes accepts only 16-, 24- or 32-byte keys, so setting Key throws if this
                // resource's UTF-8 length differs.
                aesAlg.Key = Encoding.UTF8.GetBytes(Resources.LocalPath);
                encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV = iv);

                using (MemoryStream msEncrypt = new MemoryStream())
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    // The StreamWriter must be disposed before this line, because disposing it
                    // makes the CryptoStream write its final padded block. For example, 3 bytes of
                    // text become 16 bytes, which is 24 Base64 characters.
                    encrypted = msEncrypt.ToArray();
                }
            }

            return System.Convert.ToBase64String(encrypted);
        }

        internal static string DecryptString(string cipherText)
        {
            ICryptoTransform decryptor = default;
            byte[] iv = new byte[16];
            // Input that is not valid Base64 throws FormatException here, before any decryption
            // starts.
            byte[] buffer = System.Convert.FromBase64String(cipherText);

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(Resources.LocalPath);
                decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV = iv);

                using (MemoryStream msDecrypt = new MemoryStream(buffer))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    return srDecrypt.ReadToEnd();
                }
            }
        }        
    }
}
