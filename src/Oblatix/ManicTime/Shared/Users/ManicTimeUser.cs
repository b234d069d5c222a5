using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A local user, signed in with e-mail and password rather than a Windows account. Its key is its
/// username in lower case.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public const string Type = "ManicTime";

    public ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret,
        string? lockSecret, string? passwordResetSecret)
    {
        Username = username;
        DisplayName = displayName;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
        // A reset secret is handed in when the reset is asked for.
        PasswordResetDate = passwordResetSecret is null ? null : DateTime.Now;
    }

    public string UserType => Type;
    public string UserKey => Username.ToLowerInvariant();
    public string Username { get; }
    public string? DisplayName { get; }
    public string? Password { get; }
    public string? Token { get; }
    public string? CookieSecret { get; }
    public string? LockSecret { get; }
    public string? PasswordResetSecret { get; }
    public DateTime? PasswordResetDate { get; init; }

    public bool ValidateEmail() =>
        MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails(Username, DisplayName));
}
