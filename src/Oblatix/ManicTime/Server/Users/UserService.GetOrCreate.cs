/*
 * Finds a server user by the source's user type and key, creating and saving one when none exists,
 * and keeps the stored username matching the source's. The lookup and any creation run under a
 * lock keyed on the formatted type and key. A user created when the license limit is reached is
 * saved archived. GetAsync does the same lookup without locking or creating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var __ = Profiler.Task("UserService.GetOrCreateUserAsync");

        // Concurrent calls for the same type and key wait here, so they cannot both find no user
        // and each create one.
        using var userLock = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

        // SingleOrDefault throws if more than one stored user matches the type and key.
        var dbUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (dbUser == null)
        {
            // The check is on the exact type, so subclasses of ManicTimeUser are still created.
            if (userSource.GetType() == typeof(ManicTimeUser))
                throw new UserNotFoundException();
            using var _ = Profiler.Task("CreateUser");
            var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
            dbUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails.Name ?? "");

            // A user over the license limit is still saved, just archived.
            if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                dbUser = dbUser.Archive();

            dbUser = await _userDatabase.SaveAsync(dbUser, cancellationToken).ConfigureAwait(false);

            return new GetOrCreateUserResult(dbUser, wasUserCreated: true);
        }

        // A null source username compares as empty, so it does not trigger a save when the stored
        // name is empty.
        if (dbUser.Username != (userSource.Username ?? ""))
        {
            dbUser = await _userDatabase.SaveAsync(dbUser.Update(userSource.Username ?? "", dbUser.Name, dbUser.UserKey), cancellationToken).ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(dbUser, wasUserCreated: false);
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // The license check runs once and is shared by every user's result.
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(_globalAppSettings.GetSnapshot().AuthenticationType(), currentUserId, await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false)));

        return users.ToDictionary(a => a.UserId, usersOperationBuilder.Build);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var __ = Profiler.Task("UserService.GetAsync");

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

        var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

        return users.SingleOrDefault();
    }
}
