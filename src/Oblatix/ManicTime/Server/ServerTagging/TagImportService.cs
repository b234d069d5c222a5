using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class TagImportService
{
    private readonly ITimelineService _timelineService;

    public TagImportService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// Adds the source's tag activities that the target does not hold yet to the target and
    /// stores it (TagMode.Merge, the only mode).
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        target.TagActivities = target.TagActivities.Union(source.TagActivities).ToList();
        await _timelineService.SaveTimelineAsync(target, cancellationToken).ConfigureAwait(false);
    }
}
