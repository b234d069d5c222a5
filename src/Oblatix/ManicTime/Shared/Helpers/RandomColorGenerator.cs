using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class RandomColorGenerator
{
    /// <summary>
    /// A colour that looks random but is always the same for the same seed, in every process.
    /// </summary>
    public static Color GetRandomColor(string seed)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        return Color.FromArgb(hash[0], hash[1], hash[2]);
    }
}
