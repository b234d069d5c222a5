using System;
using System.Security.Cryptography;
using System.Text;

internal static class StringProtector
{
    private static Func<byte[]>? _keyProvider;
    private static Func<byte[]>? _ivProvider;

    /// <summary>
    /// The array is captured by reference in the lambda, so later changes to it by the caller
    /// change the key used.
    /// </summary>
    internal static void SetKey(byte[] key)
    {
        _keyProvider = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _ivProvider = () => iv;
    }

    internal static string Encrypt(string text)
    {
        // Both SetKey and SetIv must have been called before any Encrypt or Decrypt; otherwise
        // this throws InvalidOperationException.
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform encryptor = tripleDes.CreateEncryptor(_keyProvider!(), _ivProvider!()))
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(text);
            // TransformFinalBlock applies the algorithm's default padding, so output length is a
            // whole number of 8-byte blocks.
            byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            return Convert.ToBase64String(encryptedBytes);
        }
    }

    internal static string Decrypt(string encryptedText)
    {
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(_keyProvider!(), _ivProvider!()))
        {
            // Throws FormatException on non-Base64 input, and decryption throws
            // CryptographicException when the key, IV or padding does not match.
            byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
            byte[] plainBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }

    private static void EnsureInitialized()
    {
        if (_keyProvider == null || _ivProvider == null)
        {
            throw new InvalidOperationException();
        }
    }
}
