/*
 * Changes a user's email, checks permitted operations, creates users and deactivates domain users
 * against the user database. Each write reads or builds a user, applies an update method whose
 * result is reassigned, and persists it with SaveAsync. Creation and permission checks both ask
 * whether the user count is below the license limit.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(ChangeUserEmailAsync));

        var userResult = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserIds([userId]),
            cancellationToken).ConfigureAwait(false);

        // SingleOrDefault throws if the query returns more than one user; zero gives null.
        var user = userResult.SingleOrDefault();
        if (user == null)
        {
            throw new NotFoundException(
                $"User with id {userId} could not be found.");
        }

        // Only "ManicTime" users may change email; other types are reported as not found.
        if (user.UserType != "ManicTime")
        {
            throw new UserNotFoundException();
        }

        // The email is passed as both the first and third argument while the name is kept.
        user = user.Update(email, user.Name, email);
        if (user.Password != null)
        {
            // Runs only when a password exists; it keeps that password and supplies hashes of two
            // newly generated tokens.
            user = user.ResetPasswordHard(user.Password, SecretHasher.Hash(_tokenGenerator.Generate()), SecretHasher.Hash(_tokenGenerator.Generate()));
        }
        // CancellationToken.None means the caller's token cannot abort this write.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);

        _logger.LogInformation(
            $"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }

    public async Task<bool> CanPerformOperationAsync(ServerUser user, ServerUserOperation serverUserOperation,
        int currentUserId, CancellationToken cancellationToken = default)
    {
        var authenticationType = _globalAppSettings.GetSnapshot(null, false).AuthenticationType();
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));

        // The check passes only if the operation is among those allowed for this user, given the
        // authentication type, acting user and license headroom.
        return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(CreateUserAsync));

        // Any IUserSource that is not a ManicTimeUser makes this cast throw InvalidCastException.
        var user = (ManicTimeUser)manicTimeUser;
        if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || !user.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        var lockSecretHash = SecretHasher.Hash(user.LockSecret);
        var serverUser = ServerUser.CreateNew("ManicTime", user.UserKey, user.Username, user.DisplayName,
            null, null, null, lockSecretHash, 1, null);

        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        // At the license limit the user is still saved, but archived.
        if (!isUserCountBelowLicenseLimit)
        {
            serverUser = serverUser.Archive();
        }

        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> ArchiveDomainUserAsync(ServerUser serverUser, CancellationToken cancellationToken = default)
    {
        var userResult = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
            cancellationToken).ConfigureAwait(false);

        var user = userResult.SingleOrDefault();
        if (user == null)
        {
            return null;
        }

        // The stored copy is deactivated; the argument only supplies its type and key.
        var deactivatedUser = user.Deactivate();
        return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
    }
}
