using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A member of a team, with the operations that the entry grants the member over the team's other
/// members (a team manager's entry grants some, a plain member's none).
/// </summary>
public record TeamMember(int UserId, Operation[] Operations);

public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

/// <summary>
/// The teams, kept in Teams.json.
/// </summary>
public class TeamDatabase
{
    private readonly JsonStore<Team> _teams;

    public TeamDatabase(IConfiguration configuration)
    {
        _teams = new JsonStore<Team>(configuration, "Teams");
    }

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_teams.Read().ToArray());

    /// <summary>
    /// Stores the team; a team without an id gets the next free one.
    /// </summary>
    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken) =>
        Task.FromResult(_teams.Update(teams =>
        {
            if (team.Id == 0)
            {
                team = team with { Id = teams.Select(t => t.Id).DefaultIfEmpty().Max() + 1 };
            }

            teams.RemoveAll(t => t.Id == team.Id);
            teams.Add(team);
            return team;
        }));
}
