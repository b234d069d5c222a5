using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private IUserDatabase ServerUsers => _userDatabase;

    private ILicenseReader ServerSettings => _licenseReader;

    private IWindowsUserFinder UserFinder => _windowsUserFinder;

    /// <summary>
    /// The user with this id, also when marked as deleted; null when there is none.
    /// </summary>
    private async Task<ServerUser?> GetAsync(int userId, CancellationToken cancellationToken) =>
        (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }, cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

    /// <summary>
    /// The first timeline owned by the user of the current user context; null when there is none.
    /// </summary>
    private async Task<Timeline?> GetCurrentUsersTimelineAsync(CancellationToken cancellationToken)
    {
        // The user context factory (CurrentUserContext) also gives the current user.
        var user = ((IUserAccessor)_userContextScopeFactory).User;
        if (user == null)
        {
            return null;
        }

        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines.FirstOrDefault(t => t.OwnerId == user.UserId);
    }

    private void ClearCachedUserTokens(ServerUser? user)
    {
        if (user != null)
        {
            _serverRoleDatabase.ClearCachedToken(user.UserId);
        }
    }

    /// <summary>
    /// The username of a stored user that has this username ignoring case; null when none has it.
    /// </summary>
    private async Task<string?> GetUserWithNameAsync(string username, CancellationToken cancellationToken) =>
        (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            .Select(u => u.Username)
            .FirstOrDefault(name => name.EqualsIgnoringCase(username));
}
