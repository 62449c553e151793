/*
 * Encrypts and decrypts strings with a key derived from text. The one-argument overloads use
 * DefaultKey, which is also the key the localhost server's Refuse uses for entitlement payloads.
 * Each encryption draws a new IV and puts it in front of the cipher text, so the same text
 * encrypts differently every time. Decryption reads the first block back as the IV. Decrypting
 * with a different key usually fails on the PKCS7 padding with a CryptographicException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace talnenia.EntitlementDefinitions
{
    /// <summary>
    /// The cipher the client and the entitlement server share: AES-256 in CBC mode with a fresh IV
    /// ahead of the cipher text, all in Base64. The key is the SHA-256 of the key text.
    /// </summary>
    public class LockBoxFactory
    {
        private const string DefaultKey = "talnenia.EntitlementDefinitions.LockBox";

        public static string EncryptStringToString(string text)
        {
            return EncryptStringToString(text, DefaultKey);
        }

        public static string EncryptStringToString(string text, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    // The IV goes in first, before the CryptoStream wraps the stream, so it stays
                    // unencrypted. For "hi", 16 IV bytes plus one 16-byte cipher block give 32
                    // bytes, which is 44 Base64 characters.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    // Disposing the CryptoStream writes the final padded block, so ToArray is
                    // called only after this using ends; reading earlier would miss that block.
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        // A null text encrypts like an empty one: a single block that holds only
                        // padding.
                        byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                        cs.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string DecryptStringToString(string text)
        {
            return DecryptStringToString(text, DefaultKey);
        }

        public static string DecryptStringToString(string text, string key)
        {
            // Invalid Base64 throws a FormatException. Data shorter than the 16-byte IV makes
            // BlockCopy throw an ArgumentException.
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAes(key))
            {
                // AES's BlockSize is 128 bits, so the IV is 16 bytes.
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 yields 32 bytes, and a 32-byte key selects AES-256.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
