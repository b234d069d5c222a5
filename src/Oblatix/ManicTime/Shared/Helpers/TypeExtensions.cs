using System.Reflection;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class TypeExtensions
{
    /// <summary>
    /// Null when the type lacks the attribute; more than one of it throws.
    /// </summary>
    public static T? GetCustomAttribute<T>(this Type type, bool inherit) where T : Attribute =>
        CustomAttributeExtensions.GetCustomAttribute<T>(type, inherit);
}
