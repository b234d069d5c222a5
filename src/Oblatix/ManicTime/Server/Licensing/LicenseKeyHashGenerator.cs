using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    /// <summary>
    /// A SHA-256 hash of the key in hex, to tell keys apart without showing them.
    /// </summary>
    public static string GenerateHash(string licenseKey)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey)));
    }
}
