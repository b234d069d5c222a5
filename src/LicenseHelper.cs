using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Serial strings, license files and the license log.
/// </summary>
internal static class LicenseHelper
{
    /// <summary>
    /// When true, license files that cannot be read or written are logged as a warning instead of
    /// throwing.
    /// </summary>
    public static bool LogAsWarningInsteadOfError { get; set; }

    /// <summary>
    /// The length rounded up to whole DES blocks of 8 bytes.
    /// </summary>
    public static int DesDataLength(int length)
    {
        return (length + 7) / 8 * 8;
    }

    /// <summary>
    /// Bytes as serial characters, 5 bits each.
    /// </summary>
    public static string ToSerialString(byte[] data, CryptoOptions options)
    {
        StringBuilder serial = new StringBuilder();
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            int value = 0;
            for (int i = bit; i < bit + 5; i++)
            {
                value = value * 2 + (i < data.Length * 8 ? (data[i / 8] >> (7 - i % 8)) & 1 : 0);
            }

            serial.Append(EncryptedLicenseProvider.SerialCharacters[value]);
        }

        return serial.ToString();
    }

    /// <summary>
    /// The bytes of a serial string, its dashes left out.
    /// </summary>
    public static byte[] FromSerialString(string serial, CryptoOptions options)
    {
        byte[] values = KeyDecoder.Decode(serial.Replace("-", ""));
        byte[] data = new byte[values.Length * 5 / 8];
        for (int i = 0; i < data.Length * 8; i++)
        {
            data[i / 8] |= (byte)(((values[i / 5] >> (4 - i % 5)) & 1) << (7 - i % 8));
        }

        return data;
    }

    /// <summary>
    /// Bytes as a serial string in groups of four characters.
    /// </summary>
    public static string FormatKey(CryptoOptions options, byte[] key)
    {
        return string.Join("-", ToSerialString(key, options).Chunk(4).Select(group => new string(group)));
    }

    /// <summary>
    /// The folder that license files are kept in.
    /// </summary>
    public static string GetInstallDirectory(LicenseContext context, Type type)
    {
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// The license key saved for the type in the assembly's license resources.
    /// </summary>
    public static string GetSavedLicenseKey(Assembly assembly, Type type)
    {
        return LicenseManager.CurrentContext.GetSavedLicenseKey(type, assembly);
    }

    /// <summary>
    /// A number of up to three digits for the name a license was issued to.
    /// </summary>
    public static string HashHardwareId(string hwid)
    {
        return (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(hwid))) % 1000).ToString();
    }

    public static void LogWarning(string message, string exceptionMessage)
    {
        Console.Error.WriteLine($"{DateTimeOffset.Now:u} WARNING {message} {exceptionMessage}");
    }

    /// <summary>
    /// Deletes the file if it is there; a failure is logged as a warning.
    /// </summary>
    public static void SafeDeleteFile(string fileName)
    {
        try
        {
            File.Delete(fileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogWarning(fileName, ex.Message);
        }
    }
}
