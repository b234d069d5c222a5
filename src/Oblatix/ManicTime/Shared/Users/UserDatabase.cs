using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The users, kept in Users.json, each user's named values (lists and settings), kept in
/// UserValues.json, and the highest user id ever given, kept in UserIds.json so that no id is given
/// twice.
/// </summary>
public class UserDatabase : IUserDatabase
{
    private readonly JsonStore<ServerUser> _users;
    private readonly JsonFile<Dictionary<int, Dictionary<string, JToken>>> _values;
    private readonly JsonFile<UserIds> _ids;
    private readonly ServerRoleDatabase _serverRoleDatabase;

    public UserDatabase(IConfiguration configuration, ServerRoleDatabase serverRoleDatabase)
    {
        _users = new JsonStore<ServerUser>(configuration, "Users");
        _values = new JsonFile<Dictionary<int, Dictionary<string, JToken>>>(configuration, "UserValues");
        _ids = new JsonFile<UserIds>(configuration, "UserIds");
        _serverRoleDatabase = serverRoleDatabase;
    }

    /// <summary>
    /// Every query reads the whole store and filters it in memory with UserDatabaseQuery.Matches.
    /// </summary>
    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        Task.FromResult(_users.Read().Where(query.Matches).ToArray());

    /// <summary>
    /// Applies no query, so unlike GetAllUsersAsync it also gives users marked as deleted.
    /// </summary>
    public Task<ServerUser[]> GetAllAsync() => Task.FromResult(_users.Read().ToArray());

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) =>
        GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// With no ids the query holds an empty id list and gives no users, not all of them.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIdsToCheck) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIdsToCheck), cancellationToken);

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken) =>
        Task.FromResult(_users.Update(users =>
        {
            // A user with id 0, or with an id not in the store, is added; any other replaces the
            // stored one.
            var index = users.FindIndex(u => u.UserId == user.UserId);
            if (user.UserId == 0 || index < 0)
            {
                // The id is recorded in UserIds before the user is added, so the id of a removed
                // user is not given again.
                user = _ids.Update(ids =>
                {
                    // A new id is one above both the recorded highest and the largest stored id:
                    // highest 5 with stored ids 2 and 3 gives 6; an empty store with no record
                    // gives 1. A non-zero id is kept as given.
                    var userId = user.UserId != 0 ? user.UserId : Math.Max(ids.Highest, users.Select(u => u.UserId).DefaultIfEmpty().Max()) + 1;
                    ids.Highest = Math.Max(ids.Highest, userId);
                    return user with { UserId = userId };
                });
                users.Add(user);
            }
            else
            {
                users[index] = user;
            }

            return user;
        }));

    /// <summary>
    /// Removes the record and its named values; UserIds keeps the highest id. An unknown id changes
    /// nothing.
    /// </summary>
    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        _users.Update(users => users.RemoveAll(u => u.UserId == userId));
        _values.Update(values => values.Remove(userId));
        return Task.CompletedTask;
    }

    public Task ChangeUserSIDAsync(int id, string sid, CancellationToken cancellationToken) =>
        Change(id, user => user with { UserKey = sid });

    public Task ChangeUserDomainAsync(int id, string domain, CancellationToken cancellationToken) =>
        Change(id, user => user with { Domain = domain });

    /// <summary>
    /// A user marked as deleted gives null, as UserDatabaseQuery.All leaves it out.
    /// </summary>
    public async Task<ServerUser?> GetUserByUserIdAsync(int userId, CancellationToken cancellationToken) =>
        (await GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    public Task<int> GetActiveUserCount(CancellationToken cancellationToken) =>
        Task.FromResult(_users.Read().Count(u => !u.Archived && !u.Deactivated && !u.Deleted));

    public async Task<bool> IsAdmin(int userId, CancellationToken cancellationToken) =>
        (await _serverRoleDatabase.GetRolesOfUserAsync(userId, cancellationToken).ConfigureAwait(false))
            .Any(r => r.Name == ServerRoleDatabase.AdministratorRoleName);

    public Task UpdateServerUserAsync(ServerUser user, CancellationToken cancellationToken) => Change(user.UserId, _ => user);

    public Task SetUserDisplayNameAsync(int userId, string displayName, CancellationToken cancellationToken) =>
        Change(userId, user => user with { DisplayName = displayName });

    public Task SetUserEmailAsync(int userId, string email, CancellationToken cancellationToken) =>
        Change(userId, user => user with { Email = email });

    /// <summary>
    /// Case is ignored, and users marked as deleted don't count, but archived and deactivated ones
    /// do.
    /// </summary>
    public Task<int> GetEmailCountAsync(string email, CancellationToken cancellationToken) =>
        Task.FromResult(_users.Read().Count(u => !u.Deleted && string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)));

    public Task RemoveUserFromAllUserGroupsAsync(int userId, CancellationToken cancellationToken) => SetValue(userId, "UserGroups", null);

    public Task RemoveUserTagsAsync(int userId, CancellationToken cancellationToken) => SetValue(userId, "Tags", null);

    public Task RemoveReportsAsync(int userId, CancellationToken cancellationToken) => SetValue(userId, "Reports", null);

    public Task RemoveMiscSettingsAsync(int userId, CancellationToken cancellationToken) => SetValue(userId, "MiscSettings", null);

    public Task SetUserViewAccessPermissionsAsync(int userId, int[] userIds, CancellationToken cancellationToken) =>
        SetValue(userId, "ViewAccessPermissions", userIds);

    public Task SetUserEditAccessPermissionsAsync(int userId, int[] userIds, CancellationToken cancellationToken) =>
        SetValue(userId, "EditAccessPermissions", userIds);

    /// <summary>
    /// True only for a stored array with at least one id; an empty array set by
    /// SetUserEditAccessPermissionsAsync gives false.
    /// </summary>
    public Task<bool> IsAllowedToEditForOtherUsersAsync(int userId, CancellationToken cancellationToken) =>
        Task.FromResult(GetValue(userId, "EditAccessPermissions") is JArray { Count: > 0 });

    public Task SetReportSendersOrEditableUsersAsync(int userId, int[] userIds, CancellationToken cancellationToken) =>
        SetValue(userId, "ReportSendersOrEditableUsers", userIds);

    public Task SetReportReceiversAsync(int userId, int[] userIds, CancellationToken cancellationToken) =>
        SetValue(userId, "ReportReceivers", userIds);

    public Task SetUserArAccessPermissionAsync(int userId, int[] userIds, CancellationToken cancellationToken) =>
        SetValue(userId, "ArAccessPermissions", userIds);

    /// <summary>
    /// Gives the stored JSON token, not an object of the type once passed to
    /// SetCustomWorkTimeSettingsAsync.
    /// </summary>
    public Task<object?> GetCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken) =>
        Task.FromResult<object?>(GetValue(userId, "CustomWorkTimeSettings"));

    public Task SetCustomWorkTimeSettingsAsync(int userId, object? settings, CancellationToken cancellationToken) =>
        SetValue(userId, "CustomWorkTimeSettings", settings);

    public Task SetCustomWorkTimeDayOffsSettingAsync(int userId, int[] dayOffs, CancellationToken cancellationToken) =>
        SetValue(userId, "CustomWorkTimeDayOffs", dayOffs);

    public Task SetCustomWorkTimeDayWorkHoursSettingAsync(int userId, int[] dayWorkHours, CancellationToken cancellationToken) =>
        SetValue(userId, "CustomWorkTimeDayWorkHours", dayWorkHours);

    public Task SetUserShiftNumberPeriodSettingAsync(int userId, int[] shiftNumberPeriods, CancellationToken cancellationToken) =>
        SetValue(userId, "ShiftNumberPeriods", shiftNumberPeriods);

    private JToken? GetValue(int userId, string name) =>
        _values.Read().TryGetValue(userId, out var values) && values.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// Sets a named value of the user; null removes it.
    /// </summary>
    private Task SetValue(int userId, string name, object? value)
    {
        _values.Update(values =>
        {
            // The user's dictionary is made on first use and removed below once empty, so the file
            // holds no empty entries.
            var userValues = values.TryGetValue(userId, out var existing) ? existing : values[userId] = [];
            if (value == null)
            {
                userValues.Remove(name);
            }
            else
            {
                // FromObject copies the value as JSON, so later changes to the passed array are
                // not stored.
                userValues[name] = JToken.FromObject(value);
            }

            if (userValues.Count == 0)
            {
                values.Remove(userId);
            }
        });
        return Task.CompletedTask;
    }

    private Task Change(int userId, Func<ServerUser, ServerUser> change)
    {
        _users.Update(users =>
        {
            var index = users.FindIndex(u => u.UserId == userId);
            // An unknown user id is ignored without error.
            if (index >= 0)
            {
                users[index] = change(users[index]);
            }
        });
        return Task.CompletedTask;
    }

    private class UserIds
    {
        public int Highest { get; set; }
    }
}
