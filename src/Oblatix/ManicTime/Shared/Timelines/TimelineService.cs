using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Persistence;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The timelines with their tag activities, kept in Timelines.json.
/// </summary>
public class TimelineService : ITimelineService
{
    private readonly JsonStore<Timeline> _timelines;
    /// <summary>
    /// Lets one CheckUsersTimelinesAsync action run at a time.
    /// </summary>
    private readonly SemaphoreSlim _check = new(1, 1);

    public TimelineService(IConfiguration configuration)
    {
        _timelines = new JsonStore<Timeline>(configuration, "Timelines");
    }

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        Task.FromResult(_timelines.Read().SingleOrDefault(t => t.TimelineKey == timelineKey));

    public Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IEnumerable<Timeline>>(_timelines.Read());

    public Task<Timeline> SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken) =>
        Task.FromResult(_timelines.Update(timelines =>
        {
            if (timeline.Id == 0)
            {
                // One above the highest id: 1 in an empty file, 4 after ids 1 and 3.
                timeline.Id = timelines.Select(t => t.Id).DefaultIfEmpty().Max() + 1;
            }

            // Matched by key, so a known key saved with Id 0 replaces the old entry under a new
            // id.
            timelines.RemoveAll(t => t.TimelineKey == timeline.TimelineKey);
            timelines.Add(timeline);
            return timeline;
        }));

    public Task DeleteTimelineAsync(string timelineKey, string reason, DateTime? lastModifiedFrom, CancellationToken cancellationToken)
    {
        var deleted = _timelines.Update(timelines => timelines.RemoveAll(t => t.TimelineKey == timelineKey));
        // Only an actual deletion is logged; an unknown key passes silently.
        if (deleted > 0)
        {
            ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted: {reason}");
        }

        return Task.CompletedTask;
    }

    public Task DeleteTimelineAndTimelineItemsAsync(int timelineId, CancellationToken cancellationToken)
    {
        _timelines.Update(timelines => timelines.RemoveAll(t => t.Id == timelineId));
        return Task.CompletedTask;
    }

    public async Task CheckUsersTimelinesAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        await _check.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await action(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so an action that throws or is cancelled does not block later
            // calls.
            _check.Release();
        }
    }

    public Task AssignNewUsernameNameInTimelinesAsync(ServerUser user, string newUsername, string? reason, CancellationToken cancellationToken)
    {
        _timelines.Update(timelines =>
        {
            foreach (var timeline in timelines.Where(t => t.OwnerId == user.UserId))
            {
                timeline.OwnerUsername = newUsername;
            }
        });
        return Task.CompletedTask;
    }
}
