using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.Persistence;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A request for leave that a user submits and a manager of the user's teams decides on.
/// </summary>
public record LeaveRequest(int Id, int UserId, int? ManagerUserId);

/// <summary>
/// A reminder to a team manager of a leave request still to be decided on.
/// </summary>
public record TeamManagerReminder(int ManagerUserId, int LeaveRequestId);

/// <summary>
/// The leave requests, kept in LeaveRequests.json, and the reminders to team managers, kept in
/// TeamManagerReminders.json.
/// </summary>
public class LeaveService
{
    private readonly JsonStore<LeaveRequest> _requests;
    private readonly JsonStore<TeamManagerReminder> _reminders;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly TeamDatabase _teamDatabase;

    public LeaveService(IConfiguration configuration, AnnualLeaveDatabase annualLeaveDatabase, TeamDatabase teamDatabase)
    {
        _requests = new JsonStore<LeaveRequest>(configuration, "LeaveRequests");
        _reminders = new JsonStore<TeamManagerReminder>(configuration, "TeamManagerReminders");
        _annualLeaveDatabase = annualLeaveDatabase;
        _teamDatabase = teamDatabase;
    }

    /// <summary>
    /// Hands each request that the user was to decide on to another manager of the submitter's
    /// teams (a member whose entry grants operations), or to no one when there is none.
    /// </summary>
    public async Task ReAssignLeaveRequestsToManagersAsync(int userId, CancellationToken cancellationToken)
    {
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        _requests.Update(requests =>
        {
            for (var i = 0; i < requests.Count; i++)
            {
                var request = requests[i];
                if (request.ManagerUserId == userId)
                {
                    var manager = teams.Where(t => t.Members.Any(m => m.UserId == request.UserId))
                        .SelectMany(t => t.Members)
                        .FirstOrDefault(m => m.UserId != userId && m.UserId != request.UserId && m.Operations.Length > 0);
                    requests[i] = request with { ManagerUserId = manager?.UserId };
                }
            }
        });
    }

    public Task DeleteLeaveRequestsSubmittedByUserAsync(int userId, CancellationToken cancellationToken)
    {
        var deletedIds = _requests.Update(requests =>
        {
            var ids = requests.Where(r => r.UserId == userId).Select(r => r.Id).ToHashSet();
            requests.RemoveAll(r => ids.Contains(r.Id));
            return ids;
        });
        _reminders.Update(reminders => reminders.RemoveAll(r => deletedIds.Contains(r.LeaveRequestId)));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes the annual leaves that list the user.
    /// </summary>
    public async Task DeleteAnnualLeaveByUserAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var annualLeave in await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (annualLeave.UserIds.Contains(userId))
            {
                await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public Task DeleteTeamManagerRemindersAsync(int userId, CancellationToken cancellationToken)
    {
        _reminders.Update(reminders => reminders.RemoveAll(r => r.ManagerUserId == userId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes the user's leave requests and the reminders to the user.
    /// </summary>
    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        await DeleteLeaveRequestsSubmittedByUserAsync(userId, cancellationToken).ConfigureAwait(false);
        await DeleteTeamManagerRemindersAsync(userId, cancellationToken).ConfigureAwait(false);
    }
}
