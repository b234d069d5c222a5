/*
 * Keeps server user records in step with their rules: it copies a user's display name and email
 * from Active Directory, clears everything stored against a user, marks users deactivated, and
 * checks the licensed user limit. It also works out which Update and Delete operations a current
 * user may perform on other users. All reads and writes go through ServerUsers and ServerSettings.
 * CheckAllowedOperationsAsync reuses GetAllowedOperationsAsync for a single user, so both give the
 * same answer.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Runs only on Windows; it throws ApplicationException when the directory has no entry for the
    /// username, so a missing user stops the update before anything is written.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var userName = user.Username;
        var windowsUser =
            await UserFinder.FindUserInActiveDirectoryAsync(userName, cancellationToken).ConfigureAwait(false);
        if (windowsUser == null)
        {
            throw new ApplicationException($"User {userName} cannot be found in active directory.");
        }

        // The display name is written only when it differs, and this happens before the email
        // check, so it is saved even if the email step later throws.
        if (user.DisplayName != windowsUser.DisplayName)
        {
            await ServerUsers.SetUserDisplayNameAsync(user.UserId, windowsUser.DisplayName, cancellationToken)
                .ConfigureAwait(false);
        }

        // This comparison is case-sensitive, so an address that differs only in case still goes on
        // to the duplicate count below.
        if (user.Email == windowsUser.Email)
        {
            return;
        }

        var emailCount = await ServerUsers.GetEmailCountAsync(windowsUser.Email, cancellationToken)
            .ConfigureAwait(false);
        // Another stored user already has this directory address, so it is not assigned to this user
        // as well. The count ignores case, so it holds the user's own address where only the case differs.
        if (emailCount > (string.Equals(user.Email, windowsUser.Email, StringComparison.OrdinalIgnoreCase) ? 1 : 0))
        {
            throw new ApplicationException($"User {userName} cannot be found in active directory.");
        }

        await ServerUsers.SetUserEmailAsync(user.UserId, windowsUser.Email, cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Detaches a user from everything stored against it. List-valued permissions and report links
    /// are cleared by writing empty collections rather than removing rows one by one.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var userId = user.UserId;
        await ServerUsers.RemoveUserFromAllUserGroupsAsync(userId, cancellationToken).ConfigureAwait(false);
        await ServerUsers.RemoveUserTagsAsync(userId, cancellationToken).ConfigureAwait(false);
        await ServerUsers.RemoveReportsAsync(userId, cancellationToken).ConfigureAwait(false);
        await ServerUsers.RemoveMiscSettingsAsync(userId, cancellationToken).ConfigureAwait(false);
        await ServerUsers.SetUserViewAccessPermissionsAsync(userId, [], cancellationToken).ConfigureAwait(false);
        await ServerUsers.SetUserEditAccessPermissionsAsync(userId, [], cancellationToken).ConfigureAwait(false);
        await ServerUsers.SetReportSendersOrEditableUsersAsync(userId, [], cancellationToken).ConfigureAwait(false);
        await ServerUsers.SetReportReceiversAsync(userId, [], cancellationToken).ConfigureAwait(false);
        await ServerUsers.SetUserArAccessPermissionAsync(userId, [], cancellationToken).ConfigureAwait(false);
        await DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken).ConfigureAwait(false);
        await DeleteUserTimelinesAsync(userId, cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        // Nothing is stored when no custom work-time settings exist, so the method returns without
        // writing.
        var existing = await ServerUsers.GetCustomWorkTimeSettingsAsync(userId, cancellationToken).ConfigureAwait(false);
        if (existing == null)
        {
            return;
        }

        // The day-offs, work-hours and shift-period lists are emptied, and the settings themselves
        // are cleared by writing null.
        await ServerUsers.SetCustomWorkTimeDayOffsSettingAsync(userId, [], cancellationToken).ConfigureAwait(false);
        await ServerUsers.SetCustomWorkTimeDayWorkHoursSettingAsync(userId, [], cancellationToken).ConfigureAwait(false);
        await ServerUsers.SetCustomWorkTimeSettingsAsync(userId, null, cancellationToken).ConfigureAwait(false);
        await ServerUsers.SetUserShiftNumberPeriodSettingAsync(userId, [], cancellationToken).ConfigureAwait(false);
    }



    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null,
        string? token = null,
        string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null) =>
        new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // `with` builds a new record instance; the caller's serverUser keeps Deactivated
        // unchanged, so callers must use the returned value.
        var newUser = serverUser with { Deactivated = true };


        await ServerUsers.UpdateServerUserAsync(newUser, cancellationToken);

        return newUser;
    }


    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var limit = await ServerSettings.GetLicenseMaxUserCountAsync(cancellationToken).ConfigureAwait(false);
        // A limit of zero or less is treated as no limit. Otherwise, for example, limit 10 with 10
        // active users returns false, while 9 users returns true.
        if (limit <= 0)
        {
            return true;
        }

        var userCount = await ServerUsers.GetActiveUserCount(cancellationToken).ConfigureAwait(false);
        return userCount < limit;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        var allowedOperationsByUserId = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
        var currentUser = await ServerUsers.GetUserByUserIdAsync(currentUserId, cancellationToken).ConfigureAwait(false);
        // An unknown current user gets an empty map, with no entry for any user.
        if (currentUser == null)
        {
            return allowedOperationsByUserId;
        }

        var isCurrentUserAdmin =
            await ServerUsers.IsAdmin(currentUserId, cancellationToken).ConfigureAwait(false);


        foreach (var user in users)
        {
            var userId = user.UserId;

            var allowedOperations = new HashSet<ServerUserOperation>();
            // Dictionary.Add throws on a repeated UserId, so each user may appear only once in the
            // input.
            allowedOperationsByUserId.Add(userId, allowedOperations);

            // An admin gets no operations on any deactivated user. A non-admin is skipped only for
            // other deactivated users, so on its own deactivated record it still gets Update.
            if (user.Deactivated && (isCurrentUserAdmin || user.UserId != currentUserId))
            {
                //Disallow all deactivated users change
                continue;
            }

            if (isCurrentUserAdmin)
            {
                // All are allowed.
                allowedOperations.Add(ServerUserOperation.Update);
                allowedOperations.Add(ServerUserOperation.Delete);
            }
            else
            {
                if (userId == currentUserId)
                {
                    // If current user is not admin, it cannot delete itself.
                    allowedOperations.Add(ServerUserOperation.Update);
                }
            }

            // This result depends only on the current user, not the loop user. When true, it adds
            // Update for every user not skipped above, even for non-admins.
            var isAllowedToEditForOtherUsers =
                await ServerUsers.IsAllowedToEditForOtherUsersAsync(currentUserId, cancellationToken)
                    .ConfigureAwait(false);
            if (isAllowedToEditForOtherUsers)
            {
                allowedOperations.Add(ServerUserOperation.Update);
            }
        }

        return allowedOperationsByUserId;
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        var allowedOperations = await GetAllowedOperationsAsync([user], currentUserId, cancellationToken)
            .ConfigureAwait(false);
        // The key is always present when the current user exists, because
        // GetAllowedOperationsAsync adds an entry for each user it is given.
        var operations = allowedOperations[user.UserId];


        return operations.Contains(serverUserOperation);
    }
}
