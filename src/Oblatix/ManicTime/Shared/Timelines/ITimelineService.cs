using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stores the timeline; one without an id gets the next free one.
    /// </summary>
    Task<Timeline> SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, DateTime? lastModifiedFrom, CancellationToken cancellationToken);

    Task DeleteTimelineAndTimelineItemsAsync(int timelineId, CancellationToken cancellationToken);

    /// <summary>
    /// Runs the action while no other change of the timelines runs.
    /// </summary>
    Task CheckUsersTimelinesAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken);

    Task AssignNewUsernameNameInTimelinesAsync(ServerUser user, string newUsername, string? reason, CancellationToken cancellationToken);
}
