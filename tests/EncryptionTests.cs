/*
 * Exercises the Security encryption helpers through round trips: password-based encryption of
 * text, application-key encryption with no caller password, a decrypt path for AES-128 data, empty
 * and null inputs, stream encryption of XML and raw bytes, and the SecurityDataProtect adapter.
 * Each test encrypts and then decrypts in memory, so none depends on another or on stored data.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Infiniti.Encryption;
using Intelledox.Model;
using Xunit;

namespace Security.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void PasswordRoundTripAndWrongPassword()
        {
            byte[] cipher = Infiniti.Encryption.Security.Encrypt("secret text", "pw1");

            Assert.NotEqual(Encoding.UTF8.GetBytes("secret text"), cipher);
            Assert.Equal("secret text", Infiniti.Encryption.Security.Decrypt(cipher, "pw1"));
            // A wrong password may either throw CryptographicException or decrypt to other text;
            // the test accepts both and only requires that the plain text is not recovered.
            string wrong;
            try
            {
                wrong = Infiniti.Encryption.Security.Decrypt(cipher, "pw2");
            }
            catch (CryptographicException)
            {
                wrong = null;
            }
            Assert.NotEqual("secret text", wrong);
        }

        [Fact]
        public void AppPasswordRoundTrip()
        {
            byte[] cipher = Infiniti.Encryption.Security.AppEncrypt("app text");

            Assert.Equal("app text", Infiniti.Encryption.Security.AppDecrypt(cipher));
            Assert.Equal("app text", Infiniti.Encryption.Security.AppDecrypt(cipher, true));
        }

        [Fact]
        public void Aes128KeyOnDecrypt()
        {
            byte[] key;
            // Builds data the way the Decrypt overload with false must read it: a 16-byte key from
            // Rfc2898DeriveBytes over the password, used with Aes.Create's default mode and
            // padding and the same salt and IV as here.
            using (var keyGen = new Rfc2898DeriveBytes("pw", new byte[16]))
            {
                key = keyGen.GetBytes(16);
            }
            byte[] cipher;
            using (var aes = Aes.Create())
            using (var enc = aes.CreateEncryptor(key, new byte[16]))
            {
                byte[] plain = Encoding.UTF8.GetBytes("old data");
                cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
            }

            Assert.Equal("old data", Infiniti.Encryption.Security.Decrypt(cipher, "pw", false));
        }

        [Fact]
        public void EmptyInputGivesEmptyOutput()
        {
            // Null and empty input both give empty results rather than throwing, and the stream
            // overloads write nothing, leaving the destination at length 0.
            Assert.Empty(Infiniti.Encryption.Security.Encrypt("", "pw"));
            Assert.Empty(Infiniti.Encryption.Security.Encrypt(null, "pw"));
            Assert.Equal("", Infiniti.Encryption.Security.Decrypt((byte[])null, "pw"));
            Assert.Equal("", Infiniti.Encryption.Security.Decrypt(new byte[0], "pw", false));

            var dest = new MemoryStream();
            Infiniti.Encryption.Security.EncryptToStream(dest, (XDocument)null, "pw");
            Infiniti.Encryption.Security.EncryptToStream(dest, (byte[])null, "pw");
            Assert.Equal(0, dest.Length);
        }

        [Fact]
        public void StreamsRoundTrip()
        {
            var xml = new XDocument(new XElement("answers", new XElement("q", "1")));
            var xmlDest = new MemoryStream();
            Infiniti.Encryption.Security.EncryptToStream(xmlDest, xml, "pw");
            var bytesDest = new MemoryStream();
            Infiniti.Encryption.Security.EncryptToStream(bytesDest, new byte[] { 1, 2, 3 }, "pw");

            // The output is copied into a fresh stream so decryption reads from position 0;
            // formatting is disabled below so the XML compares as one compact line.
            using (var reader = new StreamReader(Infiniti.Encryption.Security.Decrypt(new MemoryStream(xmlDest.ToArray()), "pw")))
            {
                Assert.Equal("<answers><q>1</q></answers>", XDocument.Load(reader).ToString(SaveOptions.DisableFormatting));
            }
            var read = new MemoryStream();
            Infiniti.Encryption.Security.Decrypt(new MemoryStream(bytesDest.ToArray()), "pw").CopyTo(read);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.ToArray());
        }

        [Fact]
        public void SecurityDataProtectAsIDataProtect()
        {
            IDataProtect protect = new SecurityDataProtect();

            Assert.Equal("a", protect.Decrypt(protect.Encrypt("a")));
            Assert.Equal("b", protect.Decrypt(protect.Encrypt("b", "pw"), "pw"));
            // Encrypt without a password uses the application key, since AppDecrypt reads its
            // output.
            Assert.Equal("a", Infiniti.Encryption.Security.AppDecrypt(protect.Encrypt("a")));
        }
    }
}
