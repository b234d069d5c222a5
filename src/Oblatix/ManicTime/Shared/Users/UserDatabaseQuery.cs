namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users a query of the user database gives. All gives every user but those marked as deleted.
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    public int[]? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    /// <summary>
    /// Archived users are given by default; users marked as deleted are not.
    /// </summary>
    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) =>
        this with { UserType = userType, UserKey = userKey };

    /// <summary>
    /// A null filter matches every user; an empty UserIds matches none. The key is compared
    /// ignoring case, the type is not.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (UserIds == null || UserIds.Contains(user.UserId)) &&
        (UserType == null || user.UserType == UserType) &&
        (UserKey == null || string.Equals(user.UserKey, UserKey, StringComparison.OrdinalIgnoreCase)) &&
        (IncludeArchived || !user.Archived) &&
        (IncludeMarkedAsDeleted || !user.Deleted);
}
