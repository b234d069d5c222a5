/*
 * Works out which users the current user may see, either among a given set of IDs or among all
 * users when the set is null. It returns early when the set is empty, when multitenancy is on, or
 * when only the current user is asked about. Otherwise it loads the users and returns them all to
 * holders of the ViewUsers permission. Anyone else gets only the team members they are authorized
 * to view, plus themselves.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
    public class VisibleUsersChecker
    {
        private readonly IUserAccessor _userAccessor;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly TeamMembersChecker _teamMembersChecker;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userAccessor = userAccessor;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _teamMembersChecker = teamMembersChecker;
        }

        public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
        {
            // An empty array means nothing to check, while null means every user; ?.Length == 0 is
            // false for null, so null falls through.
            if (userIdsToCheck?.Length == 0)
            {
                return Array.Empty<ServerUser>();
            }

            if (_multitenancySettings.Enabled)
            {
                // With multitenancy on, only the current user is ever visible: they are returned
                // when the filter is null or contains their ID, and otherwise the result is empty.
                return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId) ? [_userAccessor.User] : Array.Empty<ServerUser>();
            }

            // This avoids a database read when the only ID asked about is the current user's.
            if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
            {
                return [_userAccessor.User];
            }

            // IDs that match no stored user simply produce no entry, so the result can be shorter
            // than the request.
            var users = userIdsToCheck == null
                ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
                : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck: userIdsToCheck).ConfigureAwait(false);

            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            {
                return users;
            }

            // Example: user 3 asks for 3, 7 and 9 and may view team member 7 only, so the result
            // is users 3 and 7.
            var otherTeamMembersCurrentUserIsAuthorized = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
            var returnUserIds = otherTeamMembersCurrentUserIsAuthorized.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();

            return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
        }
    }
}
