/*
 * Exposes the static Security helpers through IDataProtect with explicit implementations, so
 * callers reach them only through an IDataProtect reference; the one-argument overloads use
 * Security's fixed password.
 */
using Intelledox.Model;

namespace Infiniti.Encryption
{
    /// <summary>
    /// Provides an adaptor for the Infiniti security class
    /// </summary>
    public class SecurityDataProtect : IDataProtect
    {
        byte[] IDataProtect.Encrypt(string plainText)
        {
            return Security.AppEncrypt(plainText);
        }

        byte[] IDataProtect.Encrypt(string plainText, string password)
        {
            return Security.Encrypt(plainText, password);
        }

        string IDataProtect.Decrypt(byte[] cipherText)
        {
            return Security.AppDecrypt(cipherText);
        }

        string IDataProtect.Decrypt(byte[] cipherText, string password)
        {
            // Passing true derives a 32-byte key, the same length Security.Encrypt uses, so text
            // encrypted by either Encrypt overload decrypts here.
            return Security.Decrypt(cipherText, password, true);
        }
    }
}
