using System.Drawing;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class ColorHelper
{
    /// <summary>
    /// The colour as six lower-case hexadecimal digits, "rrggbb".
    /// </summary>
    public static string ToRgbString(Color color) => $"{color.R:x2}{color.G:x2}{color.B:x2}";
}
