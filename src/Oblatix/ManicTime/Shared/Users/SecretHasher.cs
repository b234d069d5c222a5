using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Users;

public static class SecretHasher
{
    /// <summary>
    /// The SHA-256 hash of the secret, the same as string.Hash() gives.
    /// </summary>
    public static string Hash(string secret) => secret.Hash();
}
