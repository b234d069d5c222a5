using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserDatabase _userDatabase;

    public TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase, IUserDatabase userDatabase)
    {
        _userAccessor = userAccessor;
        _teamDatabase = teamDatabase;
        _userDatabase = userDatabase;
    }

    /// <summary>
    /// The other members of the current user's teams whose member entry for the current user grants
    /// the operation.
    /// </summary>
    public async Task<ServerUser[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var currentUserId = _userAccessor.User.UserId;
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // A team counts only when the current user's own entry lists the operation; then all its
        // members are taken, with the current user and repeats removed.
        var memberIds = teams
            .Where(t => t.Members.Any(m => m.UserId == currentUserId && m.Operations.Contains(operation)))
            .SelectMany(t => t.Members)
            .Select(m => m.UserId)
            .Where(id => id != currentUserId)
            .Distinct()
            .ToArray();
        // An empty id array is still passed on when no team qualifies.
        return await _userDatabase.GetUsersAsync(cancellationToken, memberIds).ConfigureAwait(false);
    }
}
