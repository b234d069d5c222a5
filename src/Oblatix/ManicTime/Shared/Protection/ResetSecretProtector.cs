using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Protection;

public static class ResetSecretProtector
{
    /// <summary>
    /// The form of a password-reset secret that is stored: a random salt and the SHA-256 hash of the
    /// salt and the secret ("salt.hash" in base 64), from which the secret cannot be read back.
    /// </summary>
    public static string Protect(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(secret)]);
        return $"{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }
}
