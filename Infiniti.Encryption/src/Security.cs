using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Infiniti.Encryption
{
    /// <summary>
    /// Contains password encryption and decryption functions
    /// </summary>
    public static class Security
    {
        /// <summary>
        /// Encrypt a string using the defined password
        /// </summary>
        /// <param name="plainText">The string to encrypt</param>
        /// <returns>The encrypted bytes</returns>
        public static byte[] AppEncrypt(string plainText)
        {
            // Uses the built-in application password, so only AppDecrypt, or Decrypt given the
            // same password, can read the result.
            return Security.Encrypt(plainText, m_Password);
        }

        /// <summary>
        /// Encrypt a string using the specified password
        /// </summary>
        /// <param name="plainText">The string to encrypt</param>
        /// <param name="password">The password to use in encryption</param>
        /// <returns>The encrypted bytes</returns>
        public static byte[] Encrypt(string plainText, string password)
        {
            byte[] cipher;
            // Null and empty both give an empty array, which Decrypt maps back to an empty string,
            // so a null input comes back as "".
            if (string.IsNullOrEmpty(plainText))
            {
                return new byte[0];
            }

            byte[] key;
            // The salt is fixed, so the same password always derives the same key. Salt, IV and
            // key size must stay in step with the Decrypt methods, or stored data becomes
            // unreadable.
            using (var keyGen = new Rfc2898DeriveBytes(password, m_Salt))
            {
                // 32 bytes selects AES-256.
                key = keyGen.GetBytes(32);
            }

            using (var cypher = new AesCryptoServiceProvider())
            {
                cypher.Key = key;
                cypher.IV = m_IV;

                using (var enc = cypher.CreateEncryptor(cypher.Key, cypher.IV))
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
                        {
                            using (var sw = new StreamWriter(cs))
                            {
                                sw.Write(plainText);
                            }
                        }

                        // Read only after the CryptoStream is disposed, because disposing it
                        // writes the final padded block. MemoryStream.ToArray still works after
                        // the stream is closed.
                        cipher = ms.ToArray();
                    }
                }
            }

            return cipher;
        }

        /// <summary>
        /// Encrypts an XML Document to a stream
        /// </summary>
        /// <param name="dest">The destination stream</param>
        /// <param name="plainXml">The unencrypted XML</param>
        /// <param name="password">The password to use in encryption</param>
        public static void EncryptToStream(Stream dest, XDocument plainXml, string password)
        {
            // A null document writes nothing and leaves dest untouched.
            if (plainXml == null)
            {
                return;
            }

            byte[] key;
            using (var keyGen = new Rfc2898DeriveBytes(password, m_Salt))
            {
                key = keyGen.GetBytes(32);
            }

            using (var cypher = new AesCryptoServiceProvider())
            {
                cypher.Key = key;
                cypher.IV = m_IV;

                using (var enc = cypher.CreateEncryptor(cypher.Key, cypher.IV))
                {
                    // Disposing the CryptoStream flushes the final block and also closes dest, so
                    // the caller cannot keep writing to it afterwards.
                    using (var cs = new CryptoStream(dest, enc, CryptoStreamMode.Write))
                    {
                        plainXml.Save(cs, SaveOptions.DisableFormatting);
                    }
                }
            }
        }

        /// <summary>
        /// Encrypts binary data to a stream
        /// </summary>
        /// <param name="dest">The destination stream</param>
        /// <param name="data">The unencrypted data</param>
        /// <param name="password">The password to use in encryption</param>
        public static void EncryptToStream(Stream dest, byte[] data, string password)
        {
            // Unlike Encrypt(string), an empty array still produces one 16-byte padding block. For
            // example, 20 input bytes give 32 output bytes.
            if (data == null)
            {
                return;
            }

            byte[] key;
            using (var keyGen = new Rfc2898DeriveBytes(password, m_Salt))
            {
                key = keyGen.GetBytes(32);
            }

            using (var cypher = new AesCryptoServiceProvider())
            {
                cypher.Key = key;
                cypher.IV = m_IV;

                using (var enc = cypher.CreateEncryptor(cypher.Key, cypher.IV))
                {
                    using (var cs = new CryptoStream(dest, enc, CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the corresponding plaintext of the ciphertext using the password
        /// </summary>
        /// <param name="cipherText">The Ciphertext</param>
        /// <returns>The Plaintext</returns>
        public static string AppDecrypt(byte[] cipherText)
        {
            // Assumes AES-256 data, as written by AppEncrypt.
            return Security.Decrypt(cipherText, m_Password, true);
        }

        /// <summary>
        /// Returns the corresponding plaintext of the ciphertext using the password
        /// </summary>
        /// <param name="cipherText">The Ciphertext</param>
        /// <param name="aes256">Whether to use AES256, or AES128 algorithm for decryption</param>
        /// <returns>The Plaintext</returns>
        public static string AppDecrypt(byte[] cipherText, bool aes256)
        {
            return Security.Decrypt(cipherText, m_Password, aes256);
        }

        /// <summary>
        /// Returns the corresponding plaintext of the ciphertext using the password
        /// </summary>
        /// <param name="cipherText">The Ciphertext</param>
        /// <param name="password">The password to use in decryption</param>
        /// <returns>The Plaintext</returns>
        public static string Decrypt(byte[] cipherText, string password)
        {
            return Security.Decrypt(cipherText, password, true);
        }

        /// <summary>
        /// Returns the corresponding plaintext of the ciphertext using the password
        /// </summary>
        /// <param name="cipherText">The Ciphertext</param>
        /// <param name="password">The password to use in decryption</param>
        /// <param name="aes256">Whether to use AES256, or AES128 algorithm for decryption</param>
        /// <returns>The Plaintext</returns>
        public static string Decrypt(byte[] cipherText, string password, bool aes256)
        {
            string plaintext = null;
            if (cipherText == null || cipherText.Length == 0)
            {
                return System.String.Empty;
            }

            byte[] key;
            using (var keyGen = new Rfc2898DeriveBytes(password, m_Salt))
            {
                if (aes256)
                {
                    key = keyGen.GetBytes(32);
                }
                else
                {
                    // AES-128 key. No encrypt method in this class produces data that needs it.
                    key = keyGen.GetBytes(16);
                }
            }

            using (var cypher = new AesCryptoServiceProvider())
            {
                cypher.Key = key;
                cypher.IV = m_IV;

                using (var dec = cypher.CreateDecryptor(cypher.Key, cypher.IV))
                {
                    using (var ms = new MemoryStream(cipherText))
                    {
                        using (var cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                        {
                            using (var sr = new StreamReader(cs))
                            {
                                // A wrong password or key size usually fails the padding check
                                // with a CryptographicException rather than returning text.
                                plaintext = sr.ReadToEnd();
                            }
                        }
                    }
                }
            }

            return plaintext;
        }

        /// <summary>
        /// Returns a stream that decrypts data read from the given stream
        /// </summary>
        /// <param name="cipherStream">The cipher stream.</param>
        /// <param name="password">The password.</param>
        /// <returns>The decrypting stream</returns>
        public static CryptoStream Decrypt(Stream cipherStream, string password)
        {
            byte[] key;
            using (var keyGen = new Rfc2898DeriveBytes(password, m_Salt))
            {
                key = keyGen.GetBytes(32);
            }

            using (var cypher = new AesCryptoServiceProvider())
            {
                cypher.Key = key;
                cypher.IV = m_IV;

                // The caller owns the returned stream, and disposing it also closes cipherStream.
                // It always uses a 32-byte key, so AES-128 data cannot be read this way.
                var dec = cypher.CreateDecryptor(cypher.Key, cypher.IV);
                return new CryptoStream(cipherStream, dec, CryptoStreamMode.Read);
            }
        }

        private static byte[] m_Salt = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        private static byte[] m_IV = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        private static string m_Password = "APP_PASSWORD_PLACEHOLDER";
    }
}
