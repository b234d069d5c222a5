namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Every stored user, those marked as deleted included.
    /// </summary>
    Task<ServerUser[]> GetAllAsync();

    /// <summary>
    /// Every user not marked as deleted.
    /// </summary>
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIdsToCheck);

    /// <summary>
    /// Stores the user; a user without an id gets the next free one.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task ChangeUserSIDAsync(int id, string sid, CancellationToken cancellationToken);

    Task ChangeUserDomainAsync(int id, string domain, CancellationToken cancellationToken);

    Task<ServerUser?> GetUserByUserIdAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// The number of users neither archived, deactivated nor marked as deleted.
    /// </summary>
    Task<int> GetActiveUserCount(CancellationToken cancellationToken);

    /// <summary>
    /// Whether the user is a member of the server role "Administrator".
    /// </summary>
    Task<bool> IsAdmin(int userId, CancellationToken cancellationToken);

    Task UpdateServerUserAsync(ServerUser user, CancellationToken cancellationToken);

    Task SetUserDisplayNameAsync(int userId, string displayName, CancellationToken cancellationToken);

    Task SetUserEmailAsync(int userId, string email, CancellationToken cancellationToken);

    /// <summary>
    /// The number of users with this e-mail address, ignoring case.
    /// </summary>
    Task<int> GetEmailCountAsync(string email, CancellationToken cancellationToken);

    // Each user's lists and settings below are named values of the user, kept in UserValues.json.

    Task RemoveUserFromAllUserGroupsAsync(int userId, CancellationToken cancellationToken);

    Task RemoveUserTagsAsync(int userId, CancellationToken cancellationToken);

    Task RemoveReportsAsync(int userId, CancellationToken cancellationToken);

    Task RemoveMiscSettingsAsync(int userId, CancellationToken cancellationToken);

    Task SetUserViewAccessPermissionsAsync(int userId, int[] userIds, CancellationToken cancellationToken);

    Task SetUserEditAccessPermissionsAsync(int userId, int[] userIds, CancellationToken cancellationToken);

    /// <summary>
    /// Whether the user's edit access permissions name any user.
    /// </summary>
    Task<bool> IsAllowedToEditForOtherUsersAsync(int userId, CancellationToken cancellationToken);

    Task SetReportSendersOrEditableUsersAsync(int userId, int[] userIds, CancellationToken cancellationToken);

    Task SetReportReceiversAsync(int userId, int[] userIds, CancellationToken cancellationToken);

    Task SetUserArAccessPermissionAsync(int userId, int[] userIds, CancellationToken cancellationToken);

    Task<object?> GetCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken);

    Task SetCustomWorkTimeSettingsAsync(int userId, object? settings, CancellationToken cancellationToken);

    Task SetCustomWorkTimeDayOffsSettingAsync(int userId, int[] dayOffs, CancellationToken cancellationToken);

    Task SetCustomWorkTimeDayWorkHoursSettingAsync(int userId, int[] dayWorkHours, CancellationToken cancellationToken);

    Task SetUserShiftNumberPeriodSettingAsync(int userId, int[] shiftNumberPeriods, CancellationToken cancellationToken);
}
