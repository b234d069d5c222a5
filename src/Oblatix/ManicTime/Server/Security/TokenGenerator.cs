using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

public class TokenGenerator
{
    /// <summary>
    /// A new random token of 32 bytes, in base 64.
    /// </summary>
    public string Generate() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
