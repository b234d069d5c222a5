using System.Security.Cryptography;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user as the server stores it. Records are not changed in place: each mutator returns a changed
/// copy.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string? Username { get; init; }
    public string DisplayName { get; init; } = "";
    public string? Email { get; init; }
    public string? Password { get; init; }
    public string? TokenHash { get; init; }
    public string? CookieSecretHash { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public int Version { get; init; }
    public string? Domain { get; init; }
    public string? Credentials { get; init; }
    public bool Archived { get; init; }
    public bool Deactivated { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// Id and Name only read UserId and DisplayName; a with expression must set those to change
    /// them.
    /// </summary>
    public int Id => UserId;
    public string Name => DisplayName;

    /// <summary>
    /// The security identifier of a Windows user, which is its key.
    /// </summary>
    public string SID => UserKey;

    /// <summary>
    /// UserId stays 0, which UserDatabase.SaveAsync takes as a new user and replaces with the next
    /// unused id. Email, Domain and PrimaryTeamId stay null, and the user starts neither archived,
    /// deactivated nor deleted.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName,
        string? passwordHash = null, string? tokenHash = null, string? cookieSecretHash = null,
        string? lockSecretHash = null, int version = 0, string? mailError = null) =>
        new()
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = displayName,
            Password = passwordHash,
            TokenHash = tokenHash,
            CookieSecretHash = cookieSecretHash,
            LockSecret = lockSecretHash,
            Version = version,
            MailError = mailError,
        };

    public ServerUser Update(string username, string displayName, string userKey) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => this with { Deactivated = true };

    /// <summary>
    /// Only marks the user; queries skip it unless they include users marked as deleted.
    /// UserDatabase.DeleteAsync removes the record itself.
    /// </summary>
    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// Password and hashes are kept; only Unlock clears the lock secret again.
    /// </summary>
    public ServerUser Lock(string lockSecretHash) => this with { LockSecret = lockSecretHash };

    /// <summary>
    /// Clears the lock and sets the new password with hashes of the token and cookie secret.
    /// </summary>
    public ServerUser Unlock(string passwordHash, byte[] token, byte[] cookieSecret) =>
        this with
        {
            LockSecret = null,
            Password = passwordHash,
            TokenHash = Convert.ToHexString(SHA256.HashData(token)),
            CookieSecretHash = Convert.ToHexString(SHA256.HashData(cookieSecret)),
        };

    public ServerUser ForgetPassword(string protectedResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = protectedResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// Also drops any pending reset secret and date; ResetPasswordHard leaves them in place.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string tokenHash, string cookieSecretHash) =>
        ResetPasswordHard(passwordHash, tokenHash, cookieSecretHash).RemoveResetPassword();

    public ServerUser ResetPasswordHard(string passwordHash, string tokenHash, string cookieSecretHash) =>
        this with { Password = passwordHash, TokenHash = tokenHash, CookieSecretHash = cookieSecretHash };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}
