using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string value, string other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    public static byte[] FromBase64(this string value) => Convert.FromBase64String(value);

    /// <summary>
    /// The SHA-256 hash of the UTF-8 text, in lower-case hexadecimal.
    /// </summary>
    public static string GetSha256Hash(this string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// The SHA-256 hash of the UTF-8 text, in URL-safe base 64 without padding.
    /// </summary>
    public static string GetUrlSafeSha256Hash(this string value) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Hash(this string value) => value.GetSha256Hash();

    /// <summary>
    /// The text before the first separator and the text after it; without a separator, the whole
    /// text and null.
    /// </summary>
    public static Tuple<string, string> SplitFirst(this string value, string separator)
    {
        var index = value.IndexOf(separator, StringComparison.Ordinal);
        return index < 0
            ? Tuple.Create(value, (string)null!)
            : Tuple.Create(value[..index], value[(index + separator.Length)..]);
    }
}
