/// <summary>
/// Holds the format strings and categories for logging failed license file reads and writes; every
/// entry starts empty.
/// </summary>
internal static class LogMessages
{
    public static string ReadFailureFormat = string.Empty;

    public static string ReadFailureCategory = string.Empty;

    public static string PlaceholderText = string.Empty;

    public static string DefaultText = string.Empty;

    public static string DefaultProductName = string.Empty;

    public static string WriteFailureFormat = string.Empty;

    public static string WriteFailureCategory = string.Empty;
}
