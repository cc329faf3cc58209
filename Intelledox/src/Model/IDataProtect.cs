namespace Intelledox.Model
{
    /// <summary>
    /// Encrypts and decrypts text, with the application's own password or a given one
    /// </summary>
    public interface IDataProtect
    {
        byte[] Encrypt(string plainText);

        byte[] Encrypt(string plainText, string password);

        string Decrypt(byte[] cipherText);

        string Decrypt(byte[] cipherText, string password);
    }
}
