namespace Oblatix.ManicTime.Shared.Users;

public static class UserTypeAndKey
{
    /// <summary>
    /// One text for a user type and key; the key in lower case, as the user database matches keys
    /// ignoring case.
    /// </summary>
    public static string Format(string userType, string userKey) => $"{userType}/{userKey.ToLowerInvariant()}";
}
